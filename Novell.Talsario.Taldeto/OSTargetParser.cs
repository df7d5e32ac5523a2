using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

using log4net;

using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto {
	/// <summary>
	/// Finds the target of this machine in a list of targets:
	/// <code>
	/// &lt;ostargets&gt;
	///   &lt;target name="…" arch="x86_64" vendor="…" role="server"&gt;
	///     &lt;file path="/etc/os-release" match="regular expression"/&gt;
	///     &lt;product name="…" version="…"/&gt;
	///   &lt;/target&gt;
	/// &lt;/ostargets&gt;
	/// </code>
	/// The first target whose arch is the machine's and each of whose files has a line that
	/// matches is the one; with none, OSTarget.Empty.
	/// </summary>
	public class OSTargetParser {
		static readonly ILog log = LogManager.GetLogger (typeof (OSTargetParser));

		public static OSTarget Parse (string path)
		{
			using (Stream s = File.OpenRead (path))
				return Parse (s);
		}

		public static OSTarget ParseResource (string name)
		{
			using (Stream s = Assembly.GetExecutingAssembly ().GetManifestResourceStream (name))
				return Parse (s);
		}

		static OSTarget Parse (Stream stream)
		{
			XmlDocument doc = new XmlDocument ();
			try {
				doc.Load (stream);
			} catch (XmlException e) {
				log.Warn ("Invalid target list: " + e.Message);
				return OSTarget.Empty;
			}

			foreach (XmlElement t in doc.DocumentElement.GetElementsByTagName ("target")) {
				Arch arch = ArchUtility.FromString (t.GetAttribute ("arch"));
				if (arch != DaemonProperties.Arch || !Matches (t))
					continue;

				ArrayList products = new ArrayList ();
				foreach (XmlElement p in t.GetElementsByTagName ("product")) {
					SUSEProduct product;
					product.Name = p.GetAttribute ("name");
					product.Version = p.GetAttribute ("version");
					products.Add (product);
				}

				return new OSTarget (t.GetAttribute ("name"), arch, t.GetAttribute ("vendor"),
						     t.GetAttribute ("role"), (SUSEProduct []) products.ToArray (typeof (SUSEProduct)));
			}

			return OSTarget.Empty;
		}

		static bool Matches (XmlElement target)
		{
			foreach (XmlElement f in target.GetElementsByTagName ("file")) {
				string path = f.GetAttribute ("path");
				if (!File.Exists (path))
					return false;

				Regex match = new Regex (f.GetAttribute ("match"));
				bool found = false;
				foreach (string line in File.ReadAllLines (path)) {
					if (match.IsMatch (line)) {
						found = true;
						break;
					}
				}
				if (!found)
					return false;
			}
			return true;
		}
	}
}
