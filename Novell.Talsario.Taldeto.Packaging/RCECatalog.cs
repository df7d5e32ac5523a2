using System;

namespace Novell.Talsario.Taldeto.Packaging
{
	/// <summary>
	/// The packages of an RCE server's package list. FileUrl is the address the file names in
	/// that list are relative to; Cache downloads them.
	/// </summary>
	[Serializable]
	public class RCECatalog : ResolvableCatalog
	{
		private string fileUrl;

		public RCECatalog ()
		{
		}

		public string FileUrl {
			get { return fileUrl; }
			set { fileUrl = value; }
		}
	}
}
