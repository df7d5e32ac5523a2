/*
 * Sets up log4net's root logger with a console appender when the process is not daemonized, a
 * rolling file appender when a log path is given, and a syslog appender in every case, taking the
 * root level and the syslog threshold from preferences. Exceptions logged anywhere go through a
 * renderer that writes either a full trace or only the type and message, depending on a preference
 * read at each render. LogMessage is a structured message carried by log calls and turned to and
 * from XML by XmlSerializer, with its severity stored as a log4net-style integer.
 */
namespace Novell.Talsario.Taldeto {

using System;
using System.IO;
using System.Xml.Serialization;
using System.Text;
using Mono.Unix.Native;
using log4net;
using log4net.Config;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository;
using log4net.Repository.Hierarchy;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Utility;

public class Log {
	
	public static ILoggerRepository LoggerRepository;
	/// <summary>
	/// Created by InitializeLogging; SetSyslogLevel dereferences it, so that overload must not run
	/// before initialization.
	/// </summary>
	private static LocalSyslogAppender syslogAppender;
	
	public Log () {
	}

	private static IAppender GetConsoleAppender (ILayout layout) {
		AnsiColorTerminalAppender coloredAppender = new AnsiColorTerminalAppender ();
		coloredAppender.Layout = layout;

		AnsiColorTerminalAppender.LevelColors errorColors = new AnsiColorTerminalAppender.LevelColors ();
		errorColors.ForeColor = AnsiColorTerminalAppender.AnsiColor.Red;
		errorColors.Level = Level.Error;
		coloredAppender.AddMapping (errorColors);

		AnsiColorTerminalAppender.LevelColors warnColors = new AnsiColorTerminalAppender.LevelColors ();
		warnColors.ForeColor = AnsiColorTerminalAppender.AnsiColor.Yellow;
		warnColors.Attributes = AnsiColorTerminalAppender.AnsiAttributes.Bright;
		warnColors.Level = Level.Warn;
		coloredAppender.AddMapping (warnColors);
				
		coloredAppender.ActivateOptions ();

		return coloredAppender;
	}

	private static IAppender GetFileAppender (ILayout layout, string path) {
		RollingFileAppender rollingAppender = new RollingFileAppender ();
		rollingAppender.Layout = layout;
		rollingAppender.File = path; 
		// MinimalLock opens and closes the file around each write instead of holding it open, and
		// ImmediateFlush writes every event at once, so the file stays current even if the process
		// dies.
		rollingAppender.LockingModel = new FileAppender.MinimalLock();
		rollingAppender.ImmediateFlush = true;
		rollingAppender.ActivateOptions ();

		return rollingAppender;
	}
	
	private static LocalSyslogAppender GetSyslogAppender () {
		ILayout layout = new PatternLayout ("%logger{1} (%level): %message%newline%exception");
		return GetSyslogAppender (layout);
	}
	
	private static LocalSyslogAppender GetSyslogAppender (ILayout layout) {
		LocalSyslogAppender syslogAppender = new LocalSyslogAppender ();
		
		// Set the log level range for the Syslog Appender so it will only get messages
		// with a level between WARN and FATAL.
		log4net.Filter.LevelRangeFilter filter = new log4net.Filter.LevelRangeFilter ();
		filter.LevelMin = Level.Warn;
		filter.LevelMax = Level.Fatal;
		syslogAppender.AddFilter (filter);
		
		syslogAppender.Layout = layout;
		return syslogAppender;
	}
	
	public static void InitializeLogging () {
		InitializeLogging (null);
	}

	public static void InitializeLogging (string logfile) {
		if (logfile != null) {
			// The file is created and restricted before the appender opens it.
			SecureLogFile (logfile);
		}

		Hierarchy hierarchy = LogManager.GetRepository () as Hierarchy;
		log4net.Repository.Hierarchy.Logger root = hierarchy.Root;

		Preference pref = new LogLevelPref ();
		// Preference values must be one of the lowercase names GetLevel accepts, or startup
		// throws.
		SetRootLevel ((string) pref.GetValue ());
		PatternLayout layout = new PatternLayout ("%date{dd MMM yyyy HH:mm:ss} %-5level %-20logger{1} %message%newline%exception");

		if (Daemon.NoDaemonize) {
			root.AddAppender (GetConsoleAppender (layout));
		}
		
		if (logfile != null) {
			root.AddAppender (GetFileAppender (layout, logfile));
		}
		
		// Must come before SetSyslogLevel below, which sets the threshold on this field.
		syslogAppender = GetSyslogAppender ();
		pref = new SyslogLevelPref ();
		// A message reaches syslog only if it passes the root level, the Warn to Fatal range
		// filter and this threshold; with the root at debug and syslog at error, a warning goes to
		// console and file but not to syslog.
		SetSyslogLevel ((string) pref.GetValue ());
		root.AddAppender (syslogAppender);

		// Display exception traces only if the preference is enabled
		hierarchy.AddRenderer (typeof (Exception), new ExceptionRenderer ());

		hierarchy.Configured = true;
		
		Log.LoggerRepository = hierarchy;
	}

	public static void ShutdownLogging () {
		if (LoggerRepository != null) {
			LoggerRepository.Shutdown ();
		}
	}

	public static void SetRootLevel (Level level) {
		Hierarchy hierarchy = LogManager.GetRepository () as Hierarchy;
		hierarchy.Root.Level = level;
	}

	public static void SetRootLevel (string level) {
		SetRootLevel (GetLevel (level));
	}
	
	public static void SetSyslogLevel (string level) {
		SetSyslogLevel (GetLevel (level));
	}
	
	public static void SetSyslogLevel (Level level) {
		syslogAppender.Threshold = level;
	}

	/// <summary>
	/// Matching is exact and case-sensitive: "warn" maps to Warn, but "Warn" or "warning" throws a
	/// ZenException that names the value.
	/// </summary>
	private static Level GetLevel (string level) {
		switch (level) {
			case "off":
				return Level.Off;
			case "fatal":
				return Level.Fatal;
			case "error":
				return Level.Error; 
			case "warn":
				return Level.Warn;
			case "info":
				return Level.Info;
			case "debug":
				return Level.Debug;
			default:
				throw new ZenException (GettextCatalog.GetString ("Unsupported value '{0}'.  Allowed values are 'debug', 'info', 'warn', 'error', 'fatal', and 'off'."), level);
		}
	}

	private static void SecureLogFile (string logfile) {
		if (!File.Exists(logfile)) {
			// Create returns an open stream, which is closed at once so that chmod and the
			// appender can work on the empty file.
			File.Create (logfile).Close ();
		} 
		
		// If the file already exists, log4net can't write to it if it's not readable by
		// the user running the taldeto process. The log files don't need to be publicly readable.
		Syscall.chmod (logfile, FilePermissions.S_IRUSR | FilePermissions.S_IWUSR);
	}
}

public class ExceptionRenderer : log4net.ObjectRenderer.IObjectRenderer {

	#region Constructors
	public ExceptionRenderer () {
	}
	#endregion

	#region Render
	/// <summary>
	/// The preference is read on every render, so toggling it changes output without reconfiguring
	/// logging; obj is cast without a check because this renderer is registered for Exception.
	/// </summary>
	public void RenderObject (log4net.ObjectRenderer.RendererMap map, object obj, System.IO.TextWriter writer) {
		Exception ex = (Exception) obj;
		
		if (PreferenceManager.GetBoolean ("log-exception-traces")) {
			writer.Write (ex.ToString ());
		} else {
			writer.Write (ex.GetType ().ToString () + ": " + ex.Message);
		}
	}
	#endregion
}

/// <summary>
/// Serializes as a Message element; Severity itself is skipped and travels as the integer
/// Log4JSeverity instead.
/// </summary>
[XmlRootAttribute("Message")]
public class LogMessage {
	private static readonly ILog log = LogManager.GetLogger (typeof (LogMessage));
	
	private string messageId;
	private string componentName;
	private Level severity;
	private string probableCauseId;
	private string additionalInfo;
	private string[] parameters;
	private string[] relatedGuids;
	/// <summary>
	/// Stamped when the message is constructed; deserializing overwrites it with the stored value.
	/// </summary>
	private long time = Util.CurrentTimeInMillisecs ();
	
	#region Constructors
	public LogMessage () {
	}
	
	public LogMessage (string messageId) {
		MessageId = messageId;
	}
	
	public LogMessage (string messageId, params string[] parameters) {
		MessageId = messageId;
		Parameters = parameters;
	}
	#endregion
	
	#region XmlSerializer Bindings

	[XmlElementAttribute("Time")]
	public long Time {
		get {
			return time;
		}
		set {
			time = value;
		}
	}

	[XmlElementAttribute("MessageID")]
	public string MessageId {
		get {
			return messageId;
		}
		set {
			messageId = value;
		}
	}

	[XmlElementAttribute("ComponentName")]
	public string ComponentName {
		get {
			return componentName;
		}
		set {
			componentName = value;
		}
	}
		
	[XmlIgnoreAttribute]
	public Level Severity {
		get {
			return severity;
		}
		set {
			severity = value;
		}
	}
		
	[XmlElementAttribute("Severity")]
	public int Log4JSeverity {
		get {
			return GetLog4JSeverity (severity);
		}
		set {
			// Only the five exact codes map back, and any other number, such as 25000, becomes
			// Info; so Fatal, Error, Warn, Info and Debug round-trip unchanged.
			if (value == 50000) {
				severity = Level.Fatal;
			} else if (value == 40000) {
				severity = Level.Error;
			} else if (value == 30000) {
				severity = Level.Warn;
			} else if (value == 20000) {
				severity = Level.Info;
			} else if (value == 10000) {
				severity = Level.Debug;
			} else {
				severity = Level.Info;
			}
		}
	}
		
	[XmlElementAttribute("ProbableCauseID")]
	public string ProbableCauseId {
		get {
			return probableCauseId;
		}
		set {
			probableCauseId = value;
		}
	}

	[XmlElementAttribute("AdditionalInfo")]
	public string AdditionalInfo {
		get {
			return additionalInfo;
		}
		set {
			additionalInfo = value;
		}
	}

	[XmlArray("Params"),XmlArrayItem("Param", typeof(string))]
	public string[] Parameters {
		get {
			return parameters;
		}
		set {
			parameters = value;
		}
	}

	[XmlArray("RelatedObjects"),XmlArrayItem("Guid", typeof(string))]
	public string[] RelatedGuids {
		get {
			return relatedGuids;
		}
		set {
			relatedGuids = value;
		}
	}
	#endregion
	

	#region Other Bindings
	/// <summary>
	/// For id X with related guids a and b this gives "X: a b ", trailing space included; with no
	/// guids it gives just the id.
	/// </summary>
	public override string ToString () {
			StringBuilder sb = new StringBuilder (MessageId);
			if (RelatedGuids != null && RelatedGuids.Length > 0) {
				sb.Append (": ");
				foreach (string guid in RelatedGuids) {
					sb.Append (guid + " ");
				}
			}
			return sb.ToString ();
		}
		
		public string XmlSerialize () {
			StringWriter writer = new StringWriter ();

			XmlSerializer serializer = new XmlSerializer (typeof (LogMessage));
			serializer.Serialize (writer, this);
				
			return writer.ToString ();
		}
		
		public void XmlSerialize (string filename) {
			// A StreamWriter opened on a path creates the file or overwrites it.
			StreamWriter writer = new StreamWriter (filename);
			
			XmlSerializer serializer = new XmlSerializer (typeof (LogMessage));
			serializer.Serialize (writer, this);
			writer.Close ();
		}
		
		/// <summary>
		/// XmlSerializer throws InvalidOperationException if the text is not a valid Message
		/// document.
		/// </summary>
		public static LogMessage XmlDeserialize (string xml) {
			StringReader reader = new StringReader (xml);
				
			XmlSerializer serializer = new XmlSerializer (typeof (LogMessage));
			return (LogMessage) serializer.Deserialize (reader);
		}

		/// <summary>
		/// Levels other than the four named here, such as Info, Off or custom levels, all map to
		/// 20000.
		/// </summary>
		private static int GetLog4JSeverity (Level severity) {
			if (severity == Level.Fatal) {
				return 50000;
			} else if (severity == Level.Error) {
				return 40000;
			} else if (severity == Level.Warn) {
				return 30000;
			} else if (severity == Level.Debug) {
				return 10000;
			} else {
				return 20000;
			}
		}
	#endregion
	}
}
