using System;
using System.Text;
using System.Threading;
using Mono.Unix;
using Novell.Talsario.Utility;

using Pk = Novell.Talsario.Taldeto.Public;
using Ppi = Novell.Talsario.Taldeto.Packaging.Public;

namespace Novell.Talsario.Rug {
	public class ProgressRenderer {

		/// <summary>
		/// The width is fixed at 80 columns, whatever the terminal width.
		/// </summary>
		static int lineLength = 80;

		// Checks whether this task is in a "stopped" state (for whatever reason)
		public static bool IsStopped(Pk.ProgressStatus status)
		{
			if (status == Pk.ProgressStatus.Succeeded ||
			    status == Pk.ProgressStatus.Aborted ||
			    status == Pk.ProgressStatus.Failed) {
				return true;
			}

			return false;
		}

		// Renders the progress for a transaction, pausing execution and informing the
		// user as neccesary
		public static Pk.ProgressStatus RenderTransaction (Ppi.ITransaction transaction)
		{
			Ppi.ITransactionProgress progress = transaction.TransactionProgress;
			Pk.ProgressStatus status = progress.Status;

			if (IsStopped (status)) {
				return status;
			}

			if (! Rug.QuietOutput) {
				Console.WriteLine ("");
				Console.WriteLine (progress.Name + "...");
			}

			while (! IsStopped (status)) {
				if (progress.MediaChangeRequired == true) {
					Console.WriteLine ("Please insert '{0}' on media '{1}' and press enter",
							   progress.MediaMessage, progress.MediaLabel);
					Console.ReadLine ();

					// The transaction is notified only after the user presses enter.
					transaction.MediaChanged ();
				}

				if (! Rug.QuietOutput) {
					WriteStatus (progress, false);
				}
				
				Thread.Sleep (100);
				status = progress.Status;
			}

			// A full final bar is drawn only on success; a cancelled or failed task leaves the
			// last partial bar.
			if (! Rug.QuietOutput && status == Pk.ProgressStatus.Succeeded) {
				WriteStatus(progress, true);
			}

			if (! Rug.QuietOutput) {
				Console.WriteLine ("\n");
			}

			return status;
		}

		// Renders the progress for a task, pausing execution and informing
		// the user as neccesary.
		public static Pk.ProgressStatus Render (Pk.IProgress progress)
		{
			Pk.ProgressStatus status = progress.Status;

			if (IsStopped (status)) {
				return status;
			}

			if (! Rug.QuietOutput) {
				Console.WriteLine ("");
				Console.WriteLine (progress.Name + "...");
			}

			while (! IsStopped (status)) {
				if (! Rug.QuietOutput) {
					WriteStatus (progress, false);
				}

				Thread.Sleep (100);
				status = progress.Status;
			}

			if (! Rug.QuietOutput && status == Pk.ProgressStatus.Succeeded) {
				WriteStatus (progress, true);
			}

			if (! Rug.QuietOutput) {
				Console.WriteLine ("\n");
			}

			return status;
		}

		// Writes the progress bar / status to the console
		static void WriteStatus (Pk.IProgress progress, bool final)
		{
			double percent = progress.Percent;
			int bytesPerSecond = progress.BytesPerSecond;
			string bpsString;

			string formatted = Rug.FormatBytes(bytesPerSecond);

			// Only list the bytes/second if we have information to provide.
			if (bytesPerSecond > 0 && formatted != null) {
				bpsString = String.Format(" {0}%, {1}/s ", (int)percent, formatted);
			} else {
				bpsString = String.Format(" {0}% ", (int)percent);
			}

			int total_size = lineLength - bpsString.Length;

			String Esc = "\x1b";
			StringBuilder builder = new StringBuilder();

			// Move to start of line
			builder.Append(Esc + "[1G");
			
			// Filled width scales percent to the space left after the text; e.g. 50% with " 50% "
			// (5 chars) gives 37 of 75 cells.
			int done = (int) (percent / 100 * total_size);
			builder.Append(Esc + "[41m");
			for (int j = 0; j < done; j++) {
				builder.Append (" ");
			}
			builder.Append (Esc + "[0m");

			for (int j = 0; j < total_size - done; j++) {
				builder.Append (" ");
			}

			builder.Append (bpsString);

			// Erase to end of line
			builder.Append (Esc + "[0K");

			if (final) {
				builder.Append ("\n");
			} else {
				builder.Append (String.Format("\n{0}", progress.Message));
			}
			
			// Erase to end of line
			builder.Append (Esc + "[0K");

			// Move cursor back up one line
			builder.Append (Esc + "[1A");

			Console.Write (builder);
			Console.Out.Flush ();
		}
	}
}
