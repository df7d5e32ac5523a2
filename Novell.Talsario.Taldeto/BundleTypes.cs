using System;
using System.Xml;

using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto {

	public delegate void BundleHandler (object o, Bundle bundle);

	public delegate void CatalogHandler (object o, Catalog catalog);

	/// <summary>
	/// Parses an element of a "common" section of a bundles document (see
	/// BundleCapability.AddCommonParser).
	/// </summary>
	public delegate void CommonParserDelegate (BundleCapability cap, XmlTextReader reader, OSTarget target, string baseUri);

	/// <summary>
	/// A bundle whose content comes in a "payload" element of the bundles document.
	/// </summary>
	public interface IZenBundle {
		/// <summary>
		/// Reads the payload; the reader is on the "payload" start element and is left at its end.
		/// </summary>
		void SetPayload (XmlTextReader reader, string baseUri, OSTarget target);
	}

	public enum BundleDependencyType {
		// The required bundle must be installed before this one.
		PreRequires
	}

	/// <summary>
	/// A bundle that another bundle requires, named by its id.
	/// </summary>
	[Serializable]
	public struct BundleDependency {
		public BundleDependencyType Type;
		public string Id;
	}

	public enum BundleScriptType {
		PrePrepare,
		PostPrepare,
		PreInstall,
		PostInstall,
		PreRemove,
		PostRemove
	}

	/// <summary>
	/// A script run at one step of a bundle's life: either a command line or the text of a
	/// shell script. Both are run with /bin/sh.
	/// </summary>
	[Serializable]
	public class BundleScript {
		BundleScriptType type;
		string command;
		byte[] data;
		int maxWaitTime = -1;

		public BundleScript (BundleScriptType type)
		{
			this.type = type;
		}

		public BundleScriptType Type {
			get { return type; }
		}

		/// <summary>
		/// Command line to run; used instead of Data when set.
		/// </summary>
		public string Command {
			get { return command; }
			set { command = value; }
		}

		/// <summary>
		/// Text of the script.
		/// </summary>
		public byte[] Data {
			get { return data; }
			set { data = value; }
		}

		/// <summary>
		/// Milliseconds to wait for the script to end; a negative value waits without limit.
		/// </summary>
		public int MaxWaitTime {
			get { return maxWaitTime; }
			set { maxWaitTime = value; }
		}
	}
}
