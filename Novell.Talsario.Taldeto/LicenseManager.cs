/*
 * Keeps a process-wide table of licenses keyed by name, filled one license at a time or from an
 * XML stream, and answers lookups by name.
 */
namespace Novell.Talsario.Taldeto {
using System.Collections;
using System.IO;
using System.Xml;

public class LicenseManager {
	static LicenseManager global;

	/// <summary>
	/// Static, so every LicenseManager instance shares the same table; adding a name that is
	/// already present replaces the earlier license.
	/// </summary>
	static Hashtable map;

	public LicenseManager ()
	{
	}

	static LicenseManager ()
	{
		map = new Hashtable ();
	}

	public static LicenseManager Instance
	{
		get
		{
			if (global == null) {
				global = new LicenseManager ();
			}

			return global;
		}
	}

	public void Add (License license)
	{
		map [license.Name] = license;
	}

	public License Lookup (string name) {
		if (map.ContainsKey (name))
			return (map [name] as License);

		return null;
	}

	public void AddFromXml (Stream stream) {
		XmlTextReader reader = new XmlTextReader (stream);
		reader.XmlResolver = null;

		reader.MoveToContent ();
		// Throws if the root element is not licenses.
		reader.ReadStartElement ("licenses");

		string name = null;

		// Each license element's name attribute is paired with the next CDATA section, so license
		// text must be CDATA to be picked up; CDATA with no pending name is skipped.
		while (reader.Read ()) {
			if (reader.NodeType == XmlNodeType.Element &&
			    reader.LocalName == "license") {
				name = reader ["name"];
			} else if (reader.NodeType == XmlNodeType.CDATA && name != null) {
				Add (new License (name, reader.Value));
				name = null;
			}
		}

		reader.Close ();
	}
}
	
}
