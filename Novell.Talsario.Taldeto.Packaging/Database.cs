/*
 * Wraps one static SQLite connection that the packaging code shares. Open connects and turns off
 * synchronous writes, and CreateTables builds the catalogs, resolvables, per-kind detail,
 * dependency, file and lock tables with their views, indexes and cascade triggers. The catalog
 * methods insert rows and keep the subscribed column in step through each catalog's Changed event.
 * Statements run here take the static reader/writer lock through GetLock and release it
 * afterwards, allowing many readers or one writer at a time. Open must come before any other call,
 * and Close clears the connection so Open can run again.
 */
using System;
using System.Data;
using System.Collections;
using System.Threading;
using Mono.Data.SqliteClient;
using Novell.Talsario.Taldeto.Public;
using Mono.Unix.Native;
using log4net;

namespace Novell.Talsario.Taldeto.Packaging {

	public sealed class Database {

		protected  static readonly ILog log = LogManager.GetLogger (typeof (Database));

		/// <summary>
		/// Monitor object for the reader/writer state below; readLock and writeLock are only read
		/// or changed while holding it.
		/// </summary>
		private static readonly object padlock = new object ();
		
		private Database () {}
		
		/// <summary>
		/// Also used by LockManager and CatalogWriter. It is null before Open and after Close.
		/// </summary>
		public static IDbConnection Connection;


		/// <summary>
		/// Number of readers currently inside; a writer waits until it drops to zero.
		/// </summary>
		static int readLock = 0;
		/// <summary>
		/// True while one writer holds the lock; it blocks both new readers and other writers.
		/// </summary>
		static bool writeLock = false;

		/// <summary>
		/// Blocks until the requested access is free. A reader waits only for an active writer,
		/// while a writer waits for the writer flag to clear and the reader count to reach zero.
		/// The lock is not re-entrant: a thread that holds write access and asks again waits on
		/// itself forever. Every call must be paired with ReleaseLock using the same flag.
		/// </summary>
		public static void GetLock (bool reading)
		{
			lock (padlock) {
				if (reading) {
					while (writeLock) {
						// Wait releases padlock while sleeping and re-acquires it on waking, so
						// the loop re-checks the flag after each wake-up.
						Monitor.Wait (padlock);
					}
					readLock ++;
				} else {
					while (writeLock || readLock > 0) {
						Monitor.Wait (padlock);
					}
					writeLock = true;
				}
			}
		}
		
		/// <summary>
		/// Undoes one GetLock with the same reading flag, then pulses one waiting thread, which
		/// re-checks its condition in its wait loop.
		/// </summary>
		public static void ReleaseLock (bool reading)
		{
			lock (padlock) {
				if (reading) {
					readLock --;
				} else {
					writeLock = false;
				}
				Monitor.Pulse (padlock);
			}
		}

		public static void Open (string connectionString)
		{
			
			// A second Open without Close is refused rather than replacing the live connection.
			if (Connection != null)
				throw new ZenException ("Database is already opened.");
			
			Connection = new SqliteConnection(connectionString);
			Connection.Open();
			
			using (IDbCommand command = Connection.CreateCommand ()) {
				// Tells SQLite not to wait for data to reach disk after writes. Bulk inserts get
				// faster, but the database may be damaged if the machine loses power mid-write.
				command.CommandText = "PRAGMA synchronous = 0";
				command.ExecuteNonQuery ();
			}
		}

		public static void Close ()
		{
			// Locks on the connection object itself, so Close must only follow Open; locking a
			// null reference throws.
			lock (Connection) {
				Connection.Close ();
				Connection = null;
			}
		}

		/// <summary>
		/// Begin and Commit run outside the reader/writer lock. CatalogWriter brackets a batch of
		/// inserts with them so the batch goes in as one transaction.
		/// </summary>
		public static void Begin ()
		{
			using (IDbCommand command = Connection.CreateCommand ()) {
				command.CommandText = "BEGIN";
				command.ExecuteNonQuery();
			}
		}

		public static void Commit ()
		{
			using (IDbCommand command = Connection.CreateCommand ()) {
				command.CommandText = "COMMIT";
				command.ExecuteNonQuery ();
			}
		}
		
		public static void CreateTables ()
		{
			string sql;
			
			sql = "CREATE TABLE catalogs (" +
			      "  id VARCHAR PRIMARY KEY," +
			      "  name VARCHAR," +
			      "  alias VARCHAR," +
			      "  description VARCHAR," +
			      "  priority INTEGER," +
			      "  subscribed INTEGER)";
			ExecNonQuery (sql);
			
			sql = "CREATE TABLE resolvables (" +
			      "  id INTEGER PRIMARY KEY AUTOINCREMENT," +
			      "  name VARCHAR," +
			      "  version VARCHAR," +
			      "  release VARCHAR," +
			      "  epoch INTEGER," +
			      "  arch INTEGER," +
			      "  installed_size INTEGER," +
			      "  catalog VARCHAR," +
			      "  installed INTEGER," +
			      "  local INTEGER," +
			      "  status INTEGER," +
			      "  category VARCHAR," +
			      "  license VARCHAR," +
			      "  kind INTEGER)";
			ExecNonQuery (sql);
      
			sql = "CREATE TABLE package_details (" +
			      "  resolvable_id INTEGER NOT NULL," +
			      "  rpm_group VARCHAR," +
			      "  summary VARCHAR," +
			      "  description VARCHAR," +
			      "  package_url VARCHAR," +
			      "  package_filename VARCHAR," +
			      "  signature_filename VARCHAR," +
			      "  file_size INTEGER," +
			      "  install_only INTEGER," +
			      "  media_nr INTEGER)";
			ExecNonQuery (sql);
			
			sql = "CREATE VIEW packages AS " +
			      "SELECT * FROM resolvables, package_details " +
			      "WHERE resolvables.id = package_details.resolvable_id";
			ExecNonQuery (sql);
      
			sql = "CREATE TABLE dependencies (" +
			      "  resolvable_id INTEGER NOT NULL," +
			      "  dep_type INTEGER NOT NULL," +
			      "  name VARCHAR," +
			      "  version VARCHAR," +
			      "  release VARCHAR," +
			      "  epoch INTEGER," +
			      "  arch INTEGER," +
			      "  relation INTEGER," +
			      "  dep_target INTEGER)";
			ExecNonQuery (sql);
			
			sql = "CREATE TABLE files (" +
			      "  resolvable_id INTEGER NOT NULL," +
			      "  filename VARCHAR," +
			      "  size INTEGER," +
			      "  md5sum VARCHAR," +
			      "  uid INTEGER," +
			      "  gid INTEGER," +
			      "  mode INTEGER," +
			      "  mtime INTEGER," +
			      "  ghost INTEGER," +
			      "  link_target VARCHAR)";
			ExecNonQuery (sql);

			sql = "CREATE TABLE locks (" +
			      "  id INTEGER PRIMARY KEY AUTOINCREMENT," +
			      "  name VARCHAR," +
			      "  version VARCHAR," +
			      "  release VARCHAR," +
			      "  epoch INTEGER," +
			      "  arch INTEGER," +
			      "  relation INTEGER," +
			      "  catalog VARCHAR," +
			      "  glob VARCHAR," +
			      "  importance INTEGER," +
			      "  importance_gteq INTEGER)";
			// Runs through the error-ignoring path. DropTables never drops or empties locks, so
			// this table can already exist when the schema is rebuilt.
			ExecNonQueryIgnoreErrors (sql);

			CreateResolvableTables ();
			
			AddIndeces ();

			// Deleting a catalog deletes its resolvables, and each of those deletes fires
			// remove_resolvables below. That trigger clears the row's detail, dependency and file
			// rows, so one catalog delete reaches every table except locks.
			sql = "CREATE TRIGGER remove_catalogs AFTER DELETE ON catalogs " +
			      " BEGIN" +
			      "   DELETE FROM resolvables WHERE catalog = old.id;" +
			      " END;";
			ExecNonQuery (sql);
			
			sql = "CREATE TRIGGER remove_resolvables AFTER DELETE ON resolvables " +
			      " BEGIN" +
			      "   DELETE FROM package_details WHERE resolvable_id = old.id;" +
			      "   DELETE FROM patch_details WHERE resolvable_id = old.id;" +
			      "   DELETE FROM pattern_details WHERE resolvable_id = old.id;" +
			      "   DELETE FROM product_details WHERE resolvable_id = old.id;" +
			      "   DELETE FROM message_details WHERE resolvable_id = old.id;" +
			      "   DELETE FROM script_details WHERE resolvable_id = old.id;" +
			      "   DELETE FROM dependencies WHERE resolvable_id = old.id;" +
			      "   DELETE FROM files WHERE resolvable_id = old.id;" +
			      " END;";
			ExecNonQuery (sql);
		}

		/// <summary>
		/// Indexes resolvables by catalog, by name and by the full name/version/release/epoch/arch
		/// spec, plus the resolvable_id joins for package details and dependencies. RemoveIndeces
		/// must drop exactly these names.
		/// </summary>
		public static void AddIndeces ()
		{
			string sql;

			sql = "CREATE INDEX resolvable_catalog ON resolvables (catalog)";
			ExecNonQuery (sql);

			sql = "CREATE INDEX resolvable_name ON resolvables (name)";
			ExecNonQuery (sql);
			
			sql = "CREATE INDEX resolvable_spec ON resolvables (name, version, release, epoch, arch)";
			ExecNonQuery (sql);

			sql = "CREATE INDEX package_details_resolvable_id ON package_details (resolvable_id)";
			ExecNonQuery (sql);			
			
			sql = "CREATE INDEX dependency_resolvable ON dependencies (resolvable_id)";
			ExecNonQuery (sql);

		}

		/// <summary>
		/// Drops the five indexes by the names AddIndeces gives them; any index added there needs a
		/// matching drop here.
		/// </summary>
		public static void RemoveIndeces ()
		{
			string sql;

			sql = "DROP INDEX resolvable_catalog";
			ExecNonQuery (sql);

			sql = "DROP INDEX resolvable_name";
			ExecNonQuery (sql);
			
			sql = "DROP INDEX resolvable_spec";
			ExecNonQuery (sql);

			sql = "DROP INDEX package_details_resolvable_id";
			ExecNonQuery (sql);			
			
			sql = "DROP INDEX dependency_resolvable";
			ExecNonQuery (sql);
					}

		
		public static void DropTables ()
		{
			string sql;
			
			// The '@system' catalog and its resolvables survive. Deleting the other resolvables
			// fires the trigger that clears their details and dependencies.
			sql = "DELETE FROM catalogs WHERE id != '@system'";
			ExecNonQueryIgnoreErrors (sql);
			
			sql = "DELETE FROM resolvables WHERE catalog != '@system'";
			ExecNonQueryIgnoreErrors (sql);

			// The files table is dropped outright, including rows that belong to '@system'
			// resolvables. Locks are not touched.
			sql = "DROP TABLE files";
			ExecNonQueryIgnoreErrors (sql);
		}

		/// <summary>
		/// Doubles single quotes so the value can sit inside a quoted SQL literal; for example,
		/// it's becomes it''s. Null and empty strings come back as they are.
		/// </summary>
		public static string SqlString (string s)
		{
			if (s == null || s == "")
				return s;
			
			return s.Replace ("'", "''");
		}

		public static string[] GetCatalogIds ()
		{
			ArrayList ids = new ArrayList ();

			string query = "SELECT id FROM catalogs";
			IDbCommand command = Connection.CreateCommand ();
			
			command.CommandText = query;
			
			// The read lock covers both running the query and reading every row.
			GetLock (true);
			try {
				IDataReader reader = command.ExecuteReader ();
				
				while (reader.Read ())
					ids.Add (reader.GetString (0));
			}
			finally {
				ReleaseLock (true);
				command.Dispose ();
			}
			
			return (string[]) ids.ToArray (typeof (string));
		}
		
		public static void RemoveCatalog (Catalog catalog)
		{
			// Unhooks the handler that AddCatalog attached. Delegates built from the same static
			// method compare equal, so the removal matches.
			catalog.Changed -= new EventHandler (UpdateCatalog);
			// Deleting the row fires remove_catalogs, which removes this catalog's resolvables
			// and, through the second trigger, their details.
			string sql = String.Format ("DELETE FROM catalogs WHERE id = '{0}'", SqlString (catalog.Id));
			ExecNonQuery (sql);
		}

		public static bool AddCatalog (Catalog catalog)
		{
			// Returns false without writing or hooking anything when the id is already stored.
			if (Array.IndexOf (GetCatalogIds (), catalog.Id) >= 0)
				return false;
			
			using (CatalogWriter writer = new CatalogWriter ())
				writer.Write (catalog);

			// From now on, every Changed raised by this catalog rewrites its subscribed column.
			catalog.Changed += new EventHandler (UpdateCatalog);
			
			return true;
		}

		/// <summary>
		/// Persists only the subscribed flag of the catalog that raised Changed; name, alias and
		/// priority changes are not written back. The sender must be a Catalog or the cast throws.
		/// </summary>
		private static void UpdateCatalog (object o, EventArgs args)
		{
			Catalog catalog = (Catalog) o;
			string query;
			SqliteCommand command;
			IDbDataParameter subscribedParam;
			IDbDataParameter idParam;
			
			query = "UPDATE catalogs SET subscribed = ? WHERE id = ?";
			
			command = (SqliteCommand) Connection.CreateCommand ();
			command.CommandText = query;
			subscribedParam = new SqliteParameter ("subscribed", DbType.Int32);
			idParam = new SqliteParameter ("id", DbType.String);
			
			command.Parameters.Add (subscribedParam);
			command.Parameters.Add (idParam);
			
			// The ? placeholders bind by position, so subscribedParam must be added before idParam
			// to match the SET and WHERE order.
			command.Prepare ();
			
			// Convert.ToInt32 maps true to 1 and false to 0.
			subscribedParam.Value = Convert.ToInt32 (catalog.IsSubscribed);
			idParam.Value = catalog.Id;
			
			GetLock (false);
			try {
				command.ExecuteNonQuery ();
			}
			finally {
				ReleaseLock (false);
				command.Dispose ();
			}
		}


		/// <summary>
		/// Inserts all catalogs in one BEGIN/COMMIT, then hooks each one's Changed. Unlike the
		/// single-catalog overload, it does not look for ids already in the table.
		/// </summary>
		public static void AddCatalog (Catalog[] catalogs)
		{
			using (CatalogWriter writer = new CatalogWriter ())
				writer.Write (catalogs);

			foreach (Catalog catalog in catalogs)
				catalog.Changed += new EventHandler (UpdateCatalog);
		}
		
		public static PackageFile[] GetPackageFiles (Package package)
		{
			ArrayList files = new ArrayList ();

			// package.Id is formatted straight into the SQL, so it must be a numeric id.
			string query = String.Format ("SELECT filename, mtime, md5sum, size FROM files WHERE resolvable_id = {0}",
						      package.Id);
			IDbCommand command = Connection.CreateCommand ();
			
			command.CommandText = query;
			
			GetLock (true);
			try {
				IDataReader reader = command.ExecuteReader ();
				while (reader.Read ()) {
					PackageFile file;
					file = new PackageFile ();

					file.Name = reader.GetString (0);
					// mtime is stored as Unix seconds, and NativeConvert turns it back into a
					// DateTime.
					file.ModificationTime = NativeConvert.ToDateTime (reader.GetInt64 (1));
					file.Md5Sum = reader.GetString (2);
					file.Size = reader.GetInt32 (3);
					
					files.Add (file);
				}
			} finally {
				ReleaseLock (true);
				command.Dispose ();
			}
			
			return (PackageFile[]) files.ToArray (typeof (PackageFile));
		}


		private static void ExecNonQuery (string sql)
		{
			ExecNonQuery (sql, false);
		}

		private static void ExecNonQueryIgnoreErrors (string sql)
		{
			ExecNonQuery (sql, true);

		}
		
		private static void ExecNonQuery (string sql, bool ignoreErrors)
		{
			IDbCommand command = Connection.CreateCommand ();
			command.CommandText = sql;
			
			// Each statement runs under the write lock, so schema changes wait for all readers to
			// finish.
			GetLock (false);
			try {
				command.ExecuteNonQuery ();
			} catch (Exception) {
				// Ignore
			} finally {
				ReleaseLock (false);
				command.Dispose ();
			}
		}

		/// <summary>
		/// Holds one prepared INSERT into catalogs and reuses it for every row, changing only the
		/// parameter values. Dispose it to free the command.
		/// </summary>
		private class CatalogWriter : IDisposable
		{
			SqliteCommand command;

			IDataParameter id;
			IDataParameter name;
			IDataParameter alias;
			IDataParameter description;
			IDataParameter priority;
			IDataParameter subscribed;

			public CatalogWriter ()
			{
				string sql = "INSERT INTO catalogs (id, name, alias, description, priority, subscribed)" +
					"      VALUES (?, ?, ?, ?, ?, ?)";
				command = (SqliteCommand) Database.Connection.CreateCommand ();
				command.CommandText = sql;
			
				id          = new SqliteParameter ("id", DbType.String);
				name        = new SqliteParameter ("name", DbType.String);
				alias       = new SqliteParameter ("alias", DbType.String);
				description = new SqliteParameter ("description", DbType.String);
				priority    = new SqliteParameter ("priority", DbType.Int32);
				subscribed  = new SqliteParameter ("subscribed", DbType.Int32);

				// Parameters bind to the ? placeholders by position, so this order must match the
				// column list above.
				command.Parameters.Add (id);
				command.Parameters.Add (name);
				command.Parameters.Add (alias);
				command.Parameters.Add (description);
				command.Parameters.Add (priority);
				command.Parameters.Add (subscribed);

				command.Prepare ();
			}

			public void Write (Catalog[] catalogs)
			{
				// Commit runs in finally, so rows written before a failure stay committed while
				// the exception still propagates.
				Database.Begin ();
				try {
					foreach (Catalog c in catalogs)
						Write (c);
				} finally {
					Database.Commit();
				}
			}

			public void Write (Catalog catalog)
			{
				id.Value = catalog.Id;
				name.Value = catalog.Name;
				// The alias column takes the display name, and description is always written
				// empty.
				alias.Value = catalog.DisplayName;
				description.Value = "";
				priority.Value = catalog.Priority;
				subscribed.Value = Convert.ToInt32 (catalog.IsSubscribed);

				// The write lock is taken per row, not per batch, so readers can run between rows.
				GetLock (false);
				try {
					command.ExecuteNonQuery ();
				} finally {
					ReleaseLock (false);
				}
			}

			public void Dispose ()
			{
				command.Dispose ();
			}
		}
				
		/// <summary>
		/// Each resolvable kind gets a detail table keyed by resolvable_id, plus a view joining it
		/// to resolvables. The remove_resolvables trigger clears each of these detail tables, so a
		/// new kind needs a line there too.
		/// </summary>
		static private void CreateResolvableTables ()
		{
			string sql;
			
			sql = "CREATE TABLE message_details (resolvable_id INTEGER NOT NULL, "+
				 "content VARCHAR)";
			ExecNonQuery (sql);

			sql = "CREATE VIEW messages AS "+   
				"SELECT * FROM resolvables, message_details "+
				"WHERE resolvables.id = message_details.resolvable_id";
			ExecNonQuery (sql);

			sql = "CREATE TABLE script_details (resolvable_id INTEGER NOT NULL, "+
				"do_script VARCHAR, undo_script VARCHAR)";
			ExecNonQuery (sql);

			sql = "CREATE VIEW scripts AS "+
				"SELECT * FROM resolvables, script_details "+
				 "WHERE resolvables.id = script_details.resolvable_id";
			ExecNonQuery (sql);
			
			sql = "CREATE TABLE patch_details (resolvable_id INTEGER NOT NULL, "+

				"patch_id VARCHAR, creation_time INTEGER, " +
				"reboot INTEGER, restart INTEGER, interactive INTEGER, summary VARCHAR, description VARCHAR)";
			ExecNonQuery (sql);
			
			sql = "CREATE VIEW patches AS "+
				 "SELECT * FROM resolvables, patch_details "+
				  "WHERE resolvables.id = patch_details.resolvable_id";
			ExecNonQuery (sql);
			
			sql = "CREATE TABLE pattern_details (resolvable_id INTEGER NOT NULL, summary VARCHAR, description VARCHAR)";
			ExecNonQuery (sql);
			
			sql = "CREATE VIEW patterns AS " +
				"SELECT * FROM resolvables, pattern_details " +
				"WHERE resolvables.id = pattern_details.resolvable_id";
			ExecNonQuery (sql);

			
			sql = "CREATE TABLE product_details (resolvable_id INTEGER NOT NULL, summary VARCHAR, description VARCHAR)";
			ExecNonQuery (sql);

			sql = "CREATE VIEW products AS SELECT * FROM resolvables, product_details WHERE resolvables.id = product_details.resolvable_id";
			ExecNonQuery (sql);
			
		}
		
		/// <summary>
		/// Uses the error-ignoring path for each drop, so tables or views that are already missing
		/// are tolerated.
		/// </summary>
		static private void DropResolvableTables ()
		{
			string sql;
			
			sql = "DROP TABLE message_details";
			ExecNonQueryIgnoreErrors (sql);
			
			sql = "DROP VIEW messages";
			ExecNonQueryIgnoreErrors (sql);
			
			sql = "DROP TABLE script_details";
			ExecNonQueryIgnoreErrors (sql);
			
			sql = "DROP VIEW scripts";
			ExecNonQueryIgnoreErrors (sql);
			
			sql = "DROP TABLE patch_details";
			ExecNonQueryIgnoreErrors (sql);
			
			sql = "DROP VIEW patches";
			ExecNonQueryIgnoreErrors (sql);
			
			sql = "DROP TABLE pattern_details";
			ExecNonQueryIgnoreErrors (sql);
			
			sql = "DROP VIEW patterns";
			ExecNonQueryIgnoreErrors (sql);
			
			sql = "DROP TABLE product_details";
			ExecNonQueryIgnoreErrors (sql);
			
			sql = "DROP VIEW products";
			ExecNonQueryIgnoreErrors (sql);
			
		}
	}
}
