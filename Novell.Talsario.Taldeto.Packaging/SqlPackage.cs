/*
 * SqlPackage is a Package backed by an SQLite database. Static readers build one SELECT over the
 * resolvable columns followed by the package columns, then map each row into an instance of a
 * requested subclass. Dependencies are loaded per property from the dependencies table whenever no
 * array is already set. The nested writers insert into resolvables, package_details and
 * dependencies, using prepared positional commands that are reused across packages. Each database
 * access is wrapped in Database.GetLock and ReleaseLock, passing true for reads and false for
 * writes, with the release done in a finally block. The InDatabase flag controls which SqlPackage
 * objects the writer inserts.
 */
using System;
using System.Collections;
using System.Data;

using Mono.Data.SqliteClient;

using log4net;

using Novell.Talsario.Taldeto.Packaging.Public;

namespace Novell.Talsario.Taldeto.Packaging
{
	public class SqlPackage : Package
	{
		protected static readonly ILog log = LogManager.GetLogger (typeof (SqlPackage));
		/// <summary>
		/// Filled from, and written back to, the package_url column.
		/// </summary>
		protected string remoteFileName;

		/// <summary>
		/// These are appended after ResolvableSqlFields in the SELECT, and RowToPackage reads them
		/// by position, so this order must match its j to j + 5 offsets.
		/// </summary>
		protected static string [] PackageSqlFields =
			new string [] {"summary", "description", "package_url",
				"package_filename", "file_size", "install_only"};

		/// <summary>
		/// Defaults to true because rows read from the database already exist there. PackageWriter
		/// skips a SqlPackage while this is true and sets it after inserting one, so a newly built
		/// package must set it to false to be stored.
		/// </summary>
		private bool indb = true;

		public bool InDatabase
		{
			get { return indb; }
			set { indb = value; }
		}

		public string RemoteFileName
		{
			get { return remoteFileName; }
		}

		/****************** ResolvableBase overrides ******************/

		public override ICollection Requires
		{
			// When no array was assigned, the query result is returned but not stored in requires,
			// so every read of the property runs the query again; the same holds for the other
			// three dependency properties.
			get {
				if (requires != null)
					return requires;
				return ReadDependencies (SqlDep.Require);
			}
		}

		public override ICollection Provides
		{
			get {
				if (provides != null)
					return provides;
				return ReadDependencies (SqlDep.Provide);
			}
		}

		public override ICollection Conflicts
		{
			get {
				if (conflicts != null)
					return conflicts;
				return ReadDependencies (SqlDep.Conflict);
			}
		}

		public override ICollection Obsoletes
		{
			get {
				if (obsoletes != null)
					return obsoletes;
				return ReadDependencies (SqlDep.Obsolete);
			}
		}

		/***************************************************************/

		public override Progress Fetch ()
		{
			return null;
		}

		private ResolvableDep[] ReadDependencies (SqlDep type)
		{
			// Rows are selected by this package's id and the numeric value of the dependency kind.
			string sql =
				String.Format ("SELECT name, version, release, epoch, " +
					       "arch, relation, dep_target " +
					       "FROM dependencies WHERE resolvable_id = {0} " +
					       "AND dep_type = {1}", id, (int) type);
			ResolvableDepCollection deps = new ResolvableDepCollection ();

			IDbCommand cmd = Database.Connection.CreateCommand ();
			cmd.CommandText = sql;
			// The lock is released and the command disposed in the finally block, even when
			// reading throws partway through.
			Database.GetLock (true);
			try {
				using (IDataReader reader = cmd.ExecuteReader ()) {
					while (reader.Read ()) {
						ResolvableDep d = new ResolvableDep ();
						d.Name = reader.GetString (0);
						// Indexes follow the SELECT column order, so epoch is column 3 even though
						// it is assigned second.
						d.Epoch = reader.GetInt32 (3);
						d.Version = reader.GetString (1);
						d.Release = reader.GetString (2);
						d.Arch = (Taldeto.Public.Arch) reader.GetInt32 (4);
						d.Operation = (ResolvableOperation) reader.GetInt32 (5);
						d.Target = (Public.ResolvableType) reader.GetInt32 (6);
						deps.Add (d);
					}
				}
			} finally {
				Database.ReleaseLock (true);
				cmd.Dispose ();
			}

			return deps.ToArray ();
		}

		private static SqlPackage RowToPackage (Type type, IDataReader reader)
		{
			// The given type must have a public parameterless constructor for Activator and must
			// derive from SqlPackage, or creation or the cast throws.
			SqlPackage p = (SqlPackage) Activator.CreateInstance (type);

			// Resolvable parts
			ReadResolvableSqlFields (p, reader, 0);
			// Package parts
			int j = ResolvableSqlFields.Length;
			// j is 13, the count of resolvable columns, so summary is column 13 and install_only
			// is column 18 of the 19 selected.
			p.summary = reader.GetString (j);
			p.description = reader.GetString (j + 1);
			p.remoteFileName = reader.GetString (j + 2);
			p.filename = reader.GetString (j + 3);
			p.fileSize = reader.GetInt32 (j + 4);
			p.installOnly = Convert.ToBoolean (reader.GetInt32 (j + 5));

			return p;
		}

		private static string GetSqlQuery ()
		{
			string[] fields = GetSqlFields ();
			// This gives "SELECT id, name, ..., license, summary, ..., install_only FROM
			// packages".
			return String.Format ("SELECT {0} FROM packages", String.Join (", ", fields)); 
		}

		private static string [] GetSqlFields ()
		{
			string [] resFields = ResolvableSqlFields;
			// Resolvable fields come first and package fields follow, which is the layout
			// RowToPackage expects.
			string [] fields = new string [resFields.Length + PackageSqlFields.Length];
			resFields.CopyTo (fields, 0);
			PackageSqlFields.CopyTo (fields, resFields.Length);

			return fields;
		}

		private static ArrayList GetPackages (Type type, string wherePart)
		{
			// wherePart is inserted verbatim, so callers quote and escape string values
			// themselves, as the filename and catalog lookups do with Database.SqlString.
			string query = String.Format ("{0} WHERE {1}", GetSqlQuery (), wherePart);
			ArrayList pkgs = new ArrayList ();

			IDbCommand cmd = Database.Connection.CreateCommand ();
			cmd.CommandText = query;
			Database.GetLock (true);
			try {
				using (IDataReader reader = cmd.ExecuteReader ()) {
					while (reader.Read ()) {
						SqlPackage pkg = RowToPackage (type, reader);
						pkgs.Add (pkg);
					}
				}
			} finally {
				Database.ReleaseLock (true);
				cmd.Dispose ();
			}
			
			return pkgs;
		}

		public static ArrayList GetInstalledPackages ()
		{
			// Flags are stored as integers, so installed rows match 1; each row is built as a
			// SystemPackage.
			return GetPackages (typeof (SystemPackage), "installed = 1");
		}

		public static Package GetPackageById (long id)
		{
			return GetPackageById (typeof (SqlPackage), id);
		}
		
		public static Package GetPackageById (Type type, long id)
		{
			// Only the first matching row is returned, and null when there is none.
			ArrayList matches = GetPackages (type, String.Format ("id = {0}", id));
			if (matches.Count == 0)
				return null;
			return (Package) matches [0];
		}

		public static Package GetPackageByFileName (string filename)
		{
			return GetPackageByFileName (typeof (SqlPackage), filename);
		}

		public static Package GetPackageByFileName (Type type, string filename)
		{
			// The filename is escaped and wrapped in quotes; if several rows share it, only the
			// first is returned.
			ArrayList matches = GetPackages (type, String.Format ("package_filename = '{0}'", Database.SqlString (filename)));
			if (matches.Count == 0)
				return null;
			return (Package) matches [0];
		}

		public static ArrayList GetPackagesByCatalog (Catalog catalog)
		{
			return GetPackagesByCatalog (typeof (SqlPackage), catalog);
		}

		public static ArrayList GetPackagesByCatalog (Type type, Catalog catalog)
		{
			return GetPackages (type, String.Format ("catalog = '{0}'", Database.SqlString (catalog.Id)));
		}

		public static void AddPackages (ICollection pkgs)
		{
			// The using block disposes the writer's prepared commands even when Write throws.
			using (PackageWriter writer = new PackageWriter ()) {
				writer.Write (pkgs);
			}
		}

		public static void AddPackage (Package pkg)
		{
			// Wrapping the single package in a collection sends it down the same batch path.
			AddPackages (new ResolvableCatalog (new Package [] {pkg}));
		}

		public static void RemovePackages (ICollection pkgs)
		{
			// An empty collection returns before any transaction is started.
			if (pkgs.Count < 1)
				return;

			Database.Begin ();
			IDbCommand cmd = Database.Connection.CreateCommand ();
			// One positional command is reused, and only the parameter value changes for each
			// package.
			cmd.CommandText = "DELETE FROM resolvables WHERE id = ?";
			IDataParameter p = new SqliteParameter ("id", DbType.Int64);
			cmd.Parameters.Add (p);

			Database.GetLock (false);
			try {
				foreach (Package pkg in pkgs) {
					p.Value = pkg.Id;
					cmd.ExecuteNonQuery ();
				}
			} finally {
				Database.ReleaseLock (false);
				cmd.Dispose ();
			}

			// If a delete throws, the lock is still released but Commit is never reached.
			Database.Commit ();
		}

		public static void RemovePackage (Package pkg)
		{
			RemovePackages (new ResolvableCatalog (new Package [] {pkg}));
		}

		public static void WriteFileName (Package pkg)
		{
			// Updates package_details from the package's current FileName, so the caller must set
			// that first; FileNameChanged is not raised here.
			string query = String.Format ("UPDATE package_details SET " +
						      "package_filename = '{0}' " +
						      "WHERE resolvable_id = {1}", Database.SqlString (pkg.FileName), pkg.Id);

			IDbCommand cmd = Database.Connection.CreateCommand ();
			Database.GetLock (false);
			try {
				cmd.CommandText = query;
				cmd.ExecuteNonQuery ();
			} finally {
				Database.ReleaseLock (false);
				cmd.Dispose ();
			}
		}

		/// <summary>
		/// PackageWriter prepares the resolvables and package_details inserts once, then fills
		/// their parameters again for every package it writes.
		/// </summary>
		private class PackageWriter : IDisposable
		{
			private SqliteCommand resCommand;
			private IDataParameter name;
			private IDataParameter version;
			private IDataParameter release;
			private IDataParameter epoch;
			private IDataParameter arch;
			private IDataParameter installedSize;
			private IDataParameter catalog;
			private IDataParameter installed;
			private IDataParameter local;

			private SqliteCommand pkgCommand;
			private IDataParameter resolvableId;
			private IDataParameter summary;
			private IDataParameter description;
			private IDataParameter packageUrl;
			private IDataParameter packageFilename;
			private IDataParameter fileSize;
			private IDataParameter installOnly;

			public PackageWriter ()
			{
				string query;

				// Placeholders are positional, so parameters must be added in exactly this column
				// order.
				query = "INSERT INTO resolvables (name, version, release, epoch, arch, " +
					"installed_size, catalog, installed, local)" +
					"VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)";
				resCommand = (SqliteCommand) Database.Connection.CreateCommand ();
				resCommand.CommandText = query;
				name = new SqliteParameter ("name", DbType.String);
				version = new SqliteParameter ("version", DbType.String);
				release = new SqliteParameter ("release", DbType.String);
				epoch = new SqliteParameter ("epoch", DbType.Int32);
				arch = new SqliteParameter ("arch", DbType.Int32);
				installedSize = new SqliteParameter ("installed_size", DbType.Int32);
				catalog = new SqliteParameter ("catalog", DbType.String);
				installed = new SqliteParameter ("installed", DbType.Int32);
				local = new SqliteParameter ("local", DbType.Int32);
				resCommand.Parameters.Add (name);
				resCommand.Parameters.Add (version);
				resCommand.Parameters.Add (release);
				resCommand.Parameters.Add (epoch);
				resCommand.Parameters.Add (arch);
				resCommand.Parameters.Add (installedSize);
				resCommand.Parameters.Add (catalog);
				resCommand.Parameters.Add (installed);
				resCommand.Parameters.Add (local);
				resCommand.Prepare ();

				query = "INSERT INTO package_details (resolvable_id, summary, description, package_url, " +
					"package_filename, file_size, install_only) VALUES (?, ?, ?, ?, ?, ?, ?)";
				pkgCommand = (SqliteCommand) Database.Connection.CreateCommand ();
				pkgCommand.CommandText = query;
				resolvableId = new SqliteParameter ("resolvable_id", DbType.Int64);
				summary = new SqliteParameter ("summary", DbType.String);
				description = new SqliteParameter ("description", DbType.String);
				packageUrl = new SqliteParameter ("package_url", DbType.String);
				packageFilename = new SqliteParameter ("package_filename", DbType.String);
				fileSize = new SqliteParameter ("file_size", DbType.Int32);
				installOnly = new SqliteParameter ("install_only", DbType.Int32);
				pkgCommand.Parameters.Add (resolvableId);
				pkgCommand.Parameters.Add (summary);
				pkgCommand.Parameters.Add (description);
				pkgCommand.Parameters.Add (packageUrl);
				pkgCommand.Parameters.Add (packageFilename);
				pkgCommand.Parameters.Add (fileSize);
				pkgCommand.Parameters.Add (installOnly);
				pkgCommand.Prepare ();
			}

			/// <summary>
			/// All packages are written inside one lock and one transaction, and the dependency
			/// rows go into that same transaction.
			/// </summary>
			public void Write (ICollection packages)
			{
				DependencyWriter depWriter = new DependencyWriter ();
				Database.GetLock (false);
				try {
					Database.Begin ();
					foreach (Package package in packages) {
						// A Package that is not a SqlPackage is always inserted; a SqlPackage is
						// inserted only if not yet stored and is then marked as stored.
						SqlPackage sqlPackage = package as SqlPackage;
						if (sqlPackage != null) {
							if (!sqlPackage.InDatabase) {
								Write (package, depWriter);
								sqlPackage.InDatabase = true;
							}
						} else {
							Write (package, depWriter);
						}
					}
					Database.Commit ();
				} finally {
					Database.ReleaseLock (false);
					depWriter.Dispose ();
				}
			}

			private void Write (Package package, DependencyWriter depWriter)
			{
				name.Value = package.Name;
				version.Value = package.Version;
				release.Value = package.Release;
				epoch.Value = package.Epoch;
				arch.Value = (int) package.Arch;
				installedSize.Value = package.InstalledSize;
				catalog.Value = package.Catalog.Id;
				installed.Value = Convert.ToInt32 (package.IsInstalled);
				local.Value = Convert.ToInt32 (package.IsLocal);

				// The resolvables row must come first: its new row id is stored in package.id and
				// then used as the foreign key for the package_details and dependency rows.
				resCommand.ExecuteNonQuery ();
				package.id = resCommand.LastInsertRowID ();

				resolvableId.Value = package.Id;
				summary.Value = package.Summary;
				description.Value = package.Description;
				if (package is SqlPackage) {
					// Only SqlPackage carries a remote file name; other packages store null in
					// package_url.
					packageUrl.Value = (package as SqlPackage).RemoteFileName;
				} else {
					packageUrl.Value = null;
				}
				packageFilename.Value = package.FileName;
				fileSize.Value = package.FileSize;
				installOnly.Value = Convert.ToInt32 (package.IsInstallOnly);

				pkgCommand.ExecuteNonQuery ();

				// Dependencies are written last, once package.Id holds the new row id.
				depWriter.Write (package);
			}

			public void Dispose ()
			{
				resCommand.Dispose ();
				pkgCommand.Dispose ();
			}
		}

		/// <summary>
		/// DependencyWriter reuses one prepared insert. The resolvable id is set once per package,
		/// the dependency kind once per group, and the remaining fields once per row.
		/// </summary>
		private class DependencyWriter : IDisposable
		{
			IDbCommand command;

			IDataParameter resolvableId;
			IDataParameter depType;
			IDataParameter name;
			IDataParameter version;
			IDataParameter release;
			IDataParameter epoch;
			IDataParameter arch;
			IDataParameter relation;
			IDataParameter target;

			public DependencyWriter ()
			{
				string query = "INSERT INTO dependencies (resolvable_id, dep_type, name, version, release," +
					"epoch, arch, relation, dep_target) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)";
				command = Database.Connection.CreateCommand ();
				command.CommandText = query;
				resolvableId = new SqliteParameter ("resolvable_id", DbType.Int64);
				depType = new SqliteParameter ("dep_type", DbType.Int32);
				name = new SqliteParameter ("name", DbType.String);
				version = new SqliteParameter ("version", DbType.String);
				release = new SqliteParameter ("release", DbType.String);
				epoch = new SqliteParameter ("epoch", DbType.Int32);
				arch = new SqliteParameter ("arch", DbType.Int32);
				relation = new SqliteParameter ("relation", DbType.Int32);
				target = new SqliteParameter ("dep_target", DbType.Int32);
				command.Parameters.Add (resolvableId);
				command.Parameters.Add (depType);
				command.Parameters.Add (name);
				command.Parameters.Add (version);
				command.Parameters.Add (release);
				command.Parameters.Add (epoch);
				command.Parameters.Add (arch);
				command.Parameters.Add (relation);
				command.Parameters.Add (target);
				command.Prepare ();
			}

			/// <summary>
			/// This overload takes its own lock and transaction around the batch, unlike
			/// Write(Package), which relies on the caller's.
			/// </summary>
			public void Write (ResolvableCatalog packages)
			{
				Database.GetLock (false);
				try {
					Database.Begin ();
					foreach (Package p in packages) {
						Write (p);
					}
					Database.Commit ();
				} finally {
					Database.ReleaseLock (false);
				}
			}
			
			public void Write (Package package)
			{
				// All four dependency groups share this id.
				resolvableId.Value = package.Id;

				// For a SqlPackage whose arrays are null, each of these reads queries the
				// dependencies table.
				WriteDeps (SqlDep.Require, package.Requires);
				WriteDeps (SqlDep.Provide, package.Provides);
				WriteDeps (SqlDep.Conflict, package.Conflicts);
				WriteDeps (SqlDep.Obsolete, package.Obsoletes);
			}

			public void Dispose ()
			{
				command.Dispose ();
			}

			private void WriteDeps (SqlDep depType, ICollection deps)
			{
				this.depType.Value = (int) depType;
				// An empty collection writes no rows; otherwise each dependency becomes one row.
				foreach (ResolvableDep dep in deps) {
					name.Value = dep.Name;
					version.Value = dep.Version;
					release.Value = dep.Release;
					epoch.Value = dep.Epoch;
					arch.Value = (int) dep.Arch;
					relation.Value = (int) dep.Operation;
					target.Value = (int) dep.Target;
					command.ExecuteNonQuery ();
				}
			}
		}
	}
}
