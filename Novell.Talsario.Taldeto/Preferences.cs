/*
 * Declares the daemon's built-in preferences, one small class each, in the Server, Cache and
 * Network sections, with each category matching its section. Each constructor only passes name,
 * section, description, category, type and default on to Preference. RemoteServerEnabledPref is
 * the only one that adds behaviour: a command-line option that can force the setting on.
 */
using System;

using Novell.Talsario.Utility;

namespace Novell.Talsario.Taldeto {
	// The daemon's own preferences; other ones sit beside the code that owns them.

	[Serializable]
	class LogLevelPref : Preference {
		/// <summary>
		/// Being a string preference, SetValue accepts any text here; the listed level names are
		/// not checked in this class.
		/// </summary>
		public LogLevelPref () : base ("log-level", "Server", "Level of the messages written to the log file (debug, info, warn, error, fatal, off)", "Server", typeof (string), "info")
		{
		}
	}

	[Serializable]
	class SyslogLevelPref : Preference {
		public SyslogLevelPref () : base ("syslog-level", "Server", "Level of the messages sent to syslog (debug, info, warn, error, fatal, off)", "Server", typeof (string), "warn")
		{
		}
	}

	[Serializable]
	class LogExceptionTracesPref : Preference {
		public LogExceptionTracesPref () : base ("log-exception-traces", "Server", "Write the stack traces of exceptions to the log", "Server", typeof (bool), false)
		{
		}
	}

	[Serializable]
	class LogSoapXmlPref : Preference {
		public LogSoapXmlPref () : base ("log-soap-xml", "Server", "Write the XML of SOAP requests and responses to the log", "Server", typeof (bool), false)
		{
		}
	}

	[Serializable]
	class RemotePortPref : Preference {
		/// <summary>
		/// A stored value that is not numeric, or is out of int range, falls back to 5505.
		/// </summary>
		public RemotePortPref () : base ("remote-port", "Server", "Port of the remote web server", "Server", typeof (int), 5505)
		{
		}
	}

	[Serializable]
	class BindIpPref : Preference {
		public BindIpPref () : base ("bind-ip", "Server", "Address the remote web server listens on; empty for all", "Server", typeof (string), "")
		{
		}
	}

	[Serializable]
	class DeviceShutdownDelayPref : Preference {
		/// <summary>
		/// Counted in minutes, unlike the other time settings in the Server section, which use
		/// seconds.
		/// </summary>
		public DeviceShutdownDelayPref () : base ("device-shutdown-delay", "Server", "Minutes before a requested shutdown or restart of the device", "Server", typeof (int), 1)
		{
		}
	}

	[Serializable]
	class SleepIntervalPref : Preference {
		/// <summary>
		/// 0 means never sleep; for example, 600 would let the daemon sleep after ten minutes
		/// without activity.
		/// </summary>
		public SleepIntervalPref () : base ("sleep-interval", "Server", "Seconds without activity before the daemon sleeps; 0 never sleeps", "Server", typeof (int), 0)
		{
		}
	}

	[Serializable]
	class SleepThresholdPref : Preference {
		/// <summary>
		/// The default of 300 seconds keeps the daemon awake during the five minutes before a
		/// scheduled action.
		/// </summary>
		public SleepThresholdPref () : base ("sleep-threshold", "Server", "Seconds before a scheduled action within which the daemon does not sleep", "Server", typeof (int), 300)
		{
		}
	}

	[Serializable]
	class CacheDirectoryPref : Preference {
		public CacheDirectoryPref () : base ("cache-directory", "Cache", "Directory of downloaded files", "Cache", typeof (string), "/var/cache/taldeto")
		{
		}
	}

	[Serializable]
	class CacheCleanupEnabledPref : Preference {
		public CacheCleanupEnabledPref () : base ("cache-cleanup-enabled", "Cache", "Remove old files from the cache", "Cache", typeof (bool), true)
		{
		}
	}

	[Serializable]
	class CacheMaxSizePref : Preference {
		/// <summary>
		/// Counted in megabytes; whether going past the limit refuses a transaction depends on
		/// cache-max-size-hard-limit.
		/// </summary>
		public CacheMaxSizePref () : base ("cache-max-size-in-mb", "Cache", "Largest size of the cache in megabytes", "Cache", typeof (int), 300)
		{
		}
	}

	[Serializable]
	class CacheMaxSizeHardLimitPref : Preference {
		public CacheMaxSizeHardLimitPref () : base ("cache-max-size-hard-limit", "Cache", "Refuse a transaction whose downloads would pass the cache size", "Cache", typeof (bool), false)
		{
		}
	}

	[Serializable]
	class MaxCacheAgePref : Preference {
		/// <summary>
		/// Counted in days; 30 by default.
		/// </summary>
		public MaxCacheAgePref () : base ("max-cache-age", "Cache", "Days a file stays in the cache", "Cache", typeof (int), 30)
		{
		}
	}

	[Serializable]
	class MaxDownloadsPref : Preference {
		public MaxDownloadsPref () : base ("max-downloads", "Network", "Most downloads at the same time", "Network", typeof (int), 5)
		{
		}
	}

	[Serializable]
	class MaxRetriesPref : Preference {
		/// <summary>
		/// With the defaults, a download gets 3 tries with 2000 ms between them.
		/// </summary>
		public MaxRetriesPref () : base ("max-retries", "Network", "Tries of a download", "Network", typeof (int), 3)
		{
		}
	}

	[Serializable]
	class RetryDelayPref : Preference {
		public RetryDelayPref () : base ("retry-delay", "Network", "Milliseconds between the tries of a download", "Network", typeof (int), 2000)
		{
		}
	}

	[Serializable]
	class HttpTimeoutPref : Preference {
		/// <summary>
		/// Counted in seconds, while retry-delay is in milliseconds.
		/// </summary>
		public HttpTimeoutPref () : base ("http-timeout", "Network", "Seconds before a network request times out", "Network", typeof (int), 60)
		{
		}
	}

	[Serializable]
	class RequireVerifiedCertsPref : Preference {
		public RequireVerifiedCertsPref () : base ("require-verified-certs", "Network", "Refuse servers whose certificate cannot be verified", "Network", typeof (bool), true)
		{
		}
	}

	/// <summary>
	/// Remote access through the TCP web server; --remote-enabled turns it on for one run.
	/// </summary>
	[Serializable]
	class RemoteServerEnabledPref : Preference {
		/// <summary>
		/// A static field shared by every instance and never written to the config file; the option
		/// attribute names its command-line flag.
		/// </summary>
		[Option ("Enable remote access for this run", "remote-enabled")]
		public static bool Enabled;

		public RemoteServerEnabledPref () : base ("remote-enabled", "Server", "Allow remote access through the web server", "Server", typeof (bool), false)
		{
		}

		public override object GetValue ()
		{
			// The option can only turn remote access on: when Enabled is false, the stored or
			// default value decides. SetValue still writes to the file, so storing false while the
			// option is set leaves GetValue returning true.
			return Enabled || (bool) base.GetValue ();
		}
	}
}
