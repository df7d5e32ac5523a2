/*
 * Records package installs, upgrades and removals in an SQLite database and reads them back as
 * PackageHistoryEntry objects. A static constructor opens one connection shared by the whole
 * process. When the database file is missing, it first builds the tables from an embedded SQL
 * script. AddEntry writes one history row, then one files row per file, keyed by the new row's id.
 * The GetEntries overloads build a SELECT and pass it to QueryEntries, which rebuilds each entry
 * and, through FillHistoryFiles, its files. Query loads every entry and filters it in memory with
 * a HistoryQuery.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Collections;
using System.Reflection;

using Mono.Unix.Native;
using Mono.Data.SqliteClient;
using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;

namespace Novell.Talsario.Taldeto.Packaging
{
	/* This class provides an API for managing history of package installations and removals
	 * as also updation.
	 */
	public class PackageHistory
	{
		/// <summary>
		/// Absolute path checked with File.Exists in the static constructor to decide whether the
		/// schema has to be created.
		/// </summary>
		static string dbpath = "/var/lib/taldeto/package-history.db";
		/// <summary>
		/// One connection for all callers; AddEntry and QueryEntries lock on this object so their
		/// commands do not interleave.
		/// </summary>
		static SqliteConnection conn;
		/// <summary>
		/// Shared by both Query overloads and built for PackageHistoryEntry, so its property
		/// matchers run against that type.
		/// </summary>
		static HistoryQuery engine = new HistoryQuery (typeof (PackageHistoryEntry)); // Query operator
		//Constructors
		public PackageHistory() {}

		/// <summary>
		/// Runs once before any static member is used, so the connection is already open when
		/// AddEntry or GetEntries runs; an exception here makes every later use of the class fail.
		/// </summary>
		static PackageHistory ()
		{
			//Build the connection string. This has to be passed to SqliteClient
			//to create a connection
			conn = new SqliteConnection ("Version=3,URI=file:" + dbpath);
			// check if exists and open a database connection
			if (!File.Exists (dbpath)) {
				// Opening the connection creates the database file, which the script below then
				// fills with tables.
				conn.Open ();
				//Create tables from the embedded SQL script
				StringBuilder builder = new StringBuilder ();
				string line;
				// The script is split into statements at blank lines. Lines are joined without any
				// separator, so a statement's tokens must not rely on a line break alone to stay
				// apart. Text after the last blank line is never executed.
				using (StreamReader reader
				       = new StreamReader (Assembly.GetExecutingAssembly ().GetManifestResourceStream ("history-tables.sql"
				))) {
					while ((line = reader.ReadLine ()) != null) {
						// Example: the lines "CREATE TABLE t (", "a INTEGER);" and then "" run
						// "CREATE TABLE t (a INTEGER);".
						if (line == string.Empty) {
							IDbCommand cmd = conn.CreateCommand ();
							cmd.CommandText = builder.ToString ();
							cmd.ExecuteNonQuery ();
							builder = new StringBuilder ();
						} else
							builder.Append (line);
					}
				}
			} else
				conn.Open ();
		}

		/// <summary> Quotes a string for inserting it as a value in insert statement </summary>
		private static string Quote (string str)
		{
			// Turns a value into an SQL literal. Null becomes NULL; otherwise single quotes are
			// doubled and the result is wrapped in quotes, so it's becomes 'it''s'.
			if (str == null)
				return "NULL";
			else
				return "'" + str.Replace ("'", "''") + "'";
		}

		/// <summary> Adds a new entry to the database </summary>
		public static void AddEntry (PackageHistoryEntry entry)
		{
			lock (conn) {
				IDbCommand cmd = conn.CreateCommand ();
				// The placeholders are positional, so the order of the Parameters.Add calls below
				// must match this column list exactly.
				cmd.CommandText = "INSERT INTO taldeto_package_history" + 
					" (date, operation, name," +
					"old_epoch, old_version, old_release, old_arch," +
					"new_epoch, new_version, new_release, new_arch) VALUES" +
					" (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
				SqliteParameter param = new SqliteParameter (
					"date", DbType.Int32);
				// The date is stored as Unix seconds and narrowed to int, matching the GetInt32
				// read in QueryEntries.
				param.Value = (int) NativeConvert.FromDateTime (entry.Date);
				cmd.Parameters.Add (param);
				param = new SqliteParameter (
					"operation", DbType.String);
				param.Value = OperationToString (entry.Operation);
				cmd.Parameters.Add (param);
				param = new SqliteParameter (
					"name", DbType.String);
				param.Value = entry.Name;
				cmd.Parameters.Add (param);
				param = new SqliteParameter (
					"old_epoch", DbType.Int32);
				// A null Old side is stored as epoch 0 with null strings; the New side below does
				// the same.
				param.Value = (entry.Old == null)? 0: entry.Old.Epoch;
				cmd.Parameters.Add (param);
				param = new SqliteParameter (
					"old_version", DbType.String);
				param.Value = (entry.Old == null)? null: entry.Old.Version;
				cmd.Parameters.Add (param);
				param = new SqliteParameter (
					"old_release", DbType.String);
				param.Value = (entry.Old == null)? null: entry.Old.Release;
				cmd.Parameters.Add (param);
				param = new SqliteParameter (
					"old_arch", DbType.String);
				param.Value = (entry.Old == null)? null:
					ArchUtility.ToString (entry.Old.Arch);
				cmd.Parameters.Add (param);
				param = new SqliteParameter (
					"new_epoch", DbType.Int32);
				param.Value = (entry.New == null)? 0: entry.New.Epoch;
				cmd.Parameters.Add (param);
				param = new SqliteParameter (
					"new_version", DbType.String);
				param.Value = (entry.New == null)? null: entry.New.Version;
				cmd.Parameters.Add (param);
				param = new SqliteParameter (
					"new_release", DbType.String);
				param.Value = (entry.New == null)? null: entry.New.Release;
				cmd.Parameters.Add (param);
				param = new SqliteParameter (
					"new_arch", DbType.String);
				param.Value = (entry.New == null)? null:
					ArchUtility.ToString (entry.New.Arch);
				cmd.Parameters.Add (param);
				cmd.ExecuteNonQuery ();
				// Id of the history row just inserted. It must be read before any other insert on
				// this connection, because the file rows below are linked to it.
				int hid = conn.LastInsertRowId;
				// Insert the files of this package into Files Table
				foreach (PackageHistoryFile file in entry.Files) {
					cmd = conn.CreateCommand ();
					// File values are written inline through Quote rather than as parameters; Mode
					// is stored as its integer value.
					cmd.CommandText = string.Format("INSERT INTO taldeto_history_files" +
						" (hid, name, backup_name, target, mode) VALUES " +
						"({0}, {1}, {2}, {3}, {4})", hid, Quote(file.Name),
						Quote(file.BackupName), Quote(file.Target), (int)file.Mode);
					cmd.ExecuteNonQuery ();
				} // end of foreach
			}
		}

		public static QueryResult Query (IList query)
		{
			// Loads the whole table with GetEntries() and lets the engine filter the result.
			return engine.Query (GetEntries (), query);
		}

		public static QueryResult Query (params object [] query)
		{
			return engine.Query (GetEntries (), query);
		}

		/// <summary> Get all entries in the database </summary>
		public static PackageHistoryEntry [] GetEntries ()
		{
			// DateTime.MinValue is used as a lower bound that no stored date falls below, so every
			// row is returned.
			return GetEntries (DateTime.MinValue);
		}

		/// <summary> Get all entries after specified date </summary>
		public static PackageHistoryEntry [] GetEntries (DateTime since)
		{
			// NativeConvert takes only local or UTC times; DateTime.MinValue and the dates rug
			// parses have no kind, and count as local time.
			if (since.Kind == DateTimeKind.Unspecified)
				since = DateTime.SpecifyKind (since, DateTimeKind.Local);
			// Compares Unix seconds and sorts the rows by date, oldest first.
			return QueryEntries (string.Format (
						"SELECT * FROM taldeto_package_history WHERE" +
						" date >= {0} ORDER BY date", NativeConvert.FromDateTime(since)));
		}

		/// <summary> Get entries for a given package name </summary>
		public static PackageHistoryEntry [] GetEntries (string name)
		{
			return GetEntries (name, DateTime.MinValue);
		}

		/// <summary>  Get entries for a given package name, 
		/// after a specified date</summary>
		public static PackageHistoryEntry [] GetEntries (string name, DateTime since)
		{
			if (since.Kind == DateTimeKind.Unspecified)
				since = DateTime.SpecifyKind (since, DateTimeKind.Local);
			// The name is bound as a parameter while the date is written inline as a number. This
			// query has no ORDER BY.
			SqliteParameter param = new SqliteParameter ("name", DbType.String);
			param.Value = name;
			return QueryEntries (string.Format (
					"SELECT * FROM taldeto_package_history WHERE" +
					" date >= {0} AND name = ?",
					NativeConvert.FromDateTime (since)), param);
		}

		/// <summary>
		/// Reads columns by position, so it depends on the table's column order. Column 0 is the
		/// row id passed to FillHistoryFiles, 1 is the date, 2 the operation and 3 the name.
		/// Columns 4–7 hold the old epoch, version, release and arch; 8–11 hold the same for the
		/// new package.
		/// </summary>
		private static PackageHistoryEntry [] QueryEntries (string query, params IDataParameter [] parameters)
		{
			lock (conn) {
				IDbCommand cmd = conn.CreateCommand ();
				cmd.CommandText = query;
				foreach (IDataParameter param in parameters)
					cmd.Parameters.Add (param);
				IDataReader reader = cmd.ExecuteReader ();
				ArrayList result = new ArrayList ();
				while (reader.Read ()) {
					PackageHistoryEntry pkg = new PackageHistoryEntry ();
					pkg.Date = NativeConvert.ToDateTime (reader.GetInt32 (1));
					pkg.Operation = OperationFromString (reader.GetString (2));
					pkg.Name = reader.GetString (3);
					// Fills the Old and New deps that the parameterless constructor creates, so
					// entries read back always have both sides, even when the stored values are 0
					// and null.
					pkg.Old.Name = pkg.Name;
					pkg.Old.Epoch = reader.GetInt32 (4);
					pkg.Old.Version = reader.GetString (5);
					pkg.Old.Release = reader.GetString (6);
					pkg.Old.Arch = ArchUtility.FromString (
						reader.GetString (7));
					// Equals marks an exact version rather than a range.
					pkg.Old.Operation = ResolvableOperation.Equals;
					pkg.New.Name = pkg.Name;
					pkg.New.Epoch = reader.GetInt32 (8);
					pkg.New.Version = reader.GetString (9);
					pkg.New.Release = reader.GetString (10);
					pkg.New.Arch = ArchUtility.FromString (
						reader.GetString (11));
					pkg.New.Operation = ResolvableOperation.Equals;
					// This has to run inside the lock held here, because FillHistoryFiles uses the
					// shared connection without locking it.
					FillHistoryFiles (pkg, reader.GetInt32 (0));
					result.Add (pkg);
				}
				return (PackageHistoryEntry [])result.ToArray (
						typeof (PackageHistoryEntry));
			}
		}

		// Populates Files array in PackageHistoryEntry
		private static void FillHistoryFiles (PackageHistoryEntry entry, int hid)
		{
			// Columns 2–5 of the files table give the name, backup name, target and mode.
			IDbCommand cmd = conn.CreateCommand ();
			cmd.CommandText = string.Format("SELECT * FROM " +
					"taldeto_history_files WHERE hid = {0}", hid);
			IDataReader reader = cmd.ExecuteReader ();
			while (reader.Read ()) {
				// Declared without new, so every field is assigned before AddFile copies the
				// value.
				PackageHistoryFile file;
				file.Name = reader.GetString (2);
				file.BackupName = reader.GetString (3);
				file.Target = reader.GetString (4);
				file.Mode = (FilePermissions) reader.GetInt32 (5);
				entry.AddFile (file);
			}

		}

		/// <summary> Converts the string format of an operation to 
		/// PackageOperation enum type </summary>
		public static PackageOperation OperationFromString (string operation)
		{
			// Inverse of OperationToString; any unknown string maps to None.
			switch (operation)
			{
				case "install":
					return PackageOperation.Install;
				case "upgrade":
					return PackageOperation.Upgrade;
				case "removal":
					return PackageOperation.Removal;
				default:
					return PackageOperation.None;
			}
		}

		/// <summary> Converts the PackageOperation enum type
		/// to string format</summary>
		public static string OperationToString (PackageOperation operation)
		{
			// Only the three real operations have a string form; None and any other value fall
			// through and return null.
			switch (operation) {
			case PackageOperation.Install:
				return "install";
			case PackageOperation.Removal:
				return "removal";
			case PackageOperation.Upgrade:
				return "upgrade";
			case PackageOperation.None:
			default:
				// This is an exception case and should never happen
				break;
			}
			return null;
		} 
	}

	/// <summary>
	/// Adds custom matchers so queries on Name and Operation use the logic below instead of the
	/// base engine's defaults.
	/// </summary>
	internal class HistoryQuery: QueryEngine
	{
		public HistoryQuery (Type type): base (type)
		{
			AddPropertyMatcher ("Name", typeof (HistoryNameMatcher));
			AddPropertyMatcher ("Operation", typeof (PackageOperationMatcher));
		}

		private class HistoryNameMatcher: QueryPartString
		{
			public HistoryNameMatcher (Type targetType, string name, QueryType queryType, object value)
				: base (targetType, name, queryType, value)
			{
			}

			public override object GetValue (object o)
			{
				// Prefers Old.Name and falls back to New.Name. Entries from QueryEntries have both
				// set to the row's name.
				PackageHistoryEntry hist = (PackageHistoryEntry) o;
				if (hist.Old.Name != null)
					return hist.Old.Name;
				else
					return hist.New.Name;
			}
		}

		private class PackageOperationMatcher: QueryPart
		{
			private PackageOperation value;

			public PackageOperationMatcher (Type targetType, string name, QueryType queryType, object value)
				: base (targetType, name, queryType, value)
			{
				// Normalises the query value once, so "upgrade" and PackageOperation.Upgrade both
				// match the same entries.
				this.value = GetOperation (value);	
			}

			public override bool IsMatch (object o)
			{
				// Only equality is supported; other query types fail when a match is attempted,
				// not when the matcher is built.
				if (queryType != QueryType.Equal)
					throw new ArgumentException ("Invalid query type for PackageOperation");
				return GetOperation (o) == this.value;
			}

			/// <summary>
			/// Handles a string by parsing it and an entry by reading its Operation; any other
			/// value is cast directly to PackageOperation.
			/// </summary>
			private PackageOperation GetOperation (object o)
			{
				if (o is string)
					return PackageHistory.OperationFromString ((string) o);
				if (o is PackageHistoryEntry)
					return (o as PackageHistoryEntry).Operation;
				return (PackageOperation) o;
			}
		}
	}
}
