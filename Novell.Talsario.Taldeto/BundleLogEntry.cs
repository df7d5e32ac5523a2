using System;

namespace Novell.Talsario.Taldeto
{
	public class BundleLogEntry
	{
		private System.DateTime timestamp;
		private string user;
		private string action;
		private BundleSpec spec;

		static readonly log4net.ILog log = log4net.LogManager.GetLogger (typeof(BundleLogEntry));
		public string User {
			get {
				return user;
			}
		}
		public string Action {
			get {
				return action;
			}
		}
		public string Name {
			get {
				return spec.Name;
			}
		}
		public int Version {
			get {
				return spec.Version;
			}
		}

		public System.DateTime Time {
			get {
				return timestamp;
			}
		}
		//The message is still logged into the log file even if system boots up with a different localeset or language.
		//This TimeString is an invariant version of the DateTime string  and renders the same logged message on the new boot if any.
		//So, it doesnt matter if the system boots up with a new language.
		public string TimeString {
			get {
				return timestamp.ToString("U", System.Globalization.DateTimeFormatInfo.InvariantInfo);
			}
		}

		//This TimeStamp value is useful when logging messages to the log file. It doesn't matter if the client changes locale on the same machine.
		//Since this timestamp isnt affected by the client running a different locale on the same machine
		public int TimeStamp {
			get {
				return Util.DateTimeToUnixTime (timestamp);
			}
		}

		// Do not allow direct instantiation; force use of the factory methods
		private	BundleLogEntry (string user, BundleSpec spec)
		{
			// Local time; TimeStamp and TimeString both come from this value.
			timestamp = System.DateTime.Now;
			this.user = (user == null ? "" : user);
			this.spec = spec;
		}

		//This constructor is used when parsing the log entries from the log file.
		private	BundleLogEntry (System.DateTime when, string user, BundleSpec spec)
		{
			timestamp = when;
			this.user = (user == null ? "" : user);
			this.spec = spec;
		}
		
		// Generate removal log entries
		public static BundleLogEntry Removal(string user, BundleSpec spec)
		{
			BundleLogEntry entry = new BundleLogEntry (user, spec);
			entry.action = "remove";
			return entry;
		}
		
		// Generate installation log entries
		public static BundleLogEntry Install(string user, BundleSpec spec)
		{
			BundleLogEntry entry = new BundleLogEntry (user, spec);
			entry.action = "install";
			return entry;
		}
		
		public override string ToString()
		{
			return string.Format ("{0}|{1}|{2}|{3}|{4}|{5}", TimeString, TimeStamp.ToString("x",System.Globalization.NumberFormatInfo.InvariantInfo),
					      (user == null ? "" : user), action, spec.Name, spec.Version);
		}
		
		// Useful for analysis of user's actions
		public static BundleLogEntry ParseLine(string line)
		{
			// A name containing '|' gives more than six fields, so that line is skipped.
			string[] comp = line.Split('|');
			if (comp.Length != 6) {
				log.Info (String.Format ("Ignoring invalid entry '{0}'", line));
				return null;
			}
			
			for (int i = 0; i < comp.Length; i++)
				comp[i] = comp[i].Trim ();
			
			// A malformed time or version throws FormatException instead of being skipped.
			DateTime time = DateTime.ParseExact (comp[0], "U", System.Globalization.DateTimeFormatInfo.InvariantInfo);
			// Parsing localizes the variable, so readjust for the UTC offset again
			time -= TimeZone.CurrentTimeZone.GetUtcOffset (time);
			BundleSpec spec = new BundleSpec (comp[4], Int32.Parse (comp[5]));
			BundleLogEntry ble = new BundleLogEntry (time, comp[2], spec);
			ble.action = comp[3];
			
			if (comp[3] != "install" && comp[3] != "remove") {
				ble = null;
				log.Info (String.Format ("Ignoring invalid entry '{0}'", line));
			}
			
			return ble;
		}
	}
}
