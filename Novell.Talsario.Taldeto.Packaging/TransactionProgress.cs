/*
 * Adds media-change state to a progress. MediaChange sets the flag, records the label and message,
 * and raises MediaRequired. MediaChangeDone clears all three without raising anything.
 */
using System;
using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto.Packaging
{
	public abstract class TransactionProgress : Progress
	{
		private bool mediaChangeRequired;
		private string mediaLabel;
		private string mediaMessage;

		public TransactionProgress(string label) : base(label)
		{
		}

		public bool MediaChangeRequired {
			get { return mediaChangeRequired; }
		}

		public string MediaLabel {
			get { return mediaLabel; }
		}

		public string MediaMessage {
			get { return mediaMessage; }
		}

		public event MediaChangeRequired MediaRequired;

		public void MediaChange(string mediaLabel, string message)
		{
			mediaChangeRequired = true;
			this.mediaLabel = mediaLabel;
			this.mediaMessage = message;
			// With no listener attached, the state is still recorded.
			if (MediaRequired != null) {
				MediaRequired(mediaLabel, message);
			}
		}

		public void MediaChangeDone()
		{
			mediaChangeRequired = false;
			mediaLabel = null;
			mediaMessage = null;
		}
	}
}
