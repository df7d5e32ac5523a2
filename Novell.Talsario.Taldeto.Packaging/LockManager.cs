/*
 * Stores resolvable locks in the locks table of the shared Database connection. GetLocks reads
 * every row back into ResolvableLock objects, AddLock inserts one from a lock's dependency spec
 * and settings, and RemoveLock deletes one by row id. Each call takes Database's reader or writer
 * lock around its statement and disposes the command afterwards. The id is assigned by the table's
 * AUTOINCREMENT and only becomes visible through GetLocks.
 */
using System;
using System.Collections;
using System.Data;
using Mono.Data.SqliteClient;
using Mono.Unix.Native;

using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto.Packaging {

	public sealed class LockManager
	{
		public LockManager ()
		{
		}
		
		public static ResolvableLock[] GetLocks ()
		{
			ArrayList locks = new ArrayList ();

			// The column order here fixes the indices that RowToResolvableLock reads.
			string query = @"SELECT id, name, version, release, epoch, arch, relation, catalog,
		        glob, importance, importance_gteq FROM locks";

			IDbCommand command = Database.Connection.CreateCommand ();
			
			command.CommandText = query;
			
			Database.GetLock (true);
			try {
				IDataReader reader = command.ExecuteReader ();
				while (reader.Read ()) {
					ResolvableLock l = RowToResolvableLock (reader);
					locks.Add (l);
				}
			} finally {
				Database.ReleaseLock (true);
				command.Dispose ();
			}
			
			return (ResolvableLock[]) locks.ToArray (typeof (ResolvableLock));
		}

		public static void AddLock (ResolvableLock resolvableLock)
		{
			string sql = @"INSERT INTO locks (name, version, release, epoch, arch, relation, catalog,
                    glob, importance, importance_gteq) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";

			IDataParameter name_param              = new SqliteParameter ("name", DbType.String);
			IDataParameter version_param           = new SqliteParameter ("version", DbType.String);
			IDataParameter release_param           = new SqliteParameter ("release", DbType.String);
			IDataParameter epoch_param             = new SqliteParameter ("epoch", DbType.Int32);
			IDataParameter arch_param              = new SqliteParameter ("arch", DbType.Int32);
			IDataParameter relation_param          = new SqliteParameter ("relation", DbType.Int32);
			IDataParameter catalog_param           = new SqliteParameter ("catalog", DbType.String);
			IDataParameter glob_param              = new SqliteParameter ("glob", DbType.String);
			IDataParameter importance_param        = new SqliteParameter ("importance", DbType.Int32);
			IDataParameter importance_gteq_param   = new SqliteParameter ("importnace_gteq", DbType.Int32);

			IDbCommand command = Database.Connection.CreateCommand ();
			
			command.CommandText = sql;
			// Placeholders bind by position, so these Add calls must follow the INSERT column
			// order.
			command.Parameters.Add (name_param);
			command.Parameters.Add (version_param);
			command.Parameters.Add (release_param);
			command.Parameters.Add (epoch_param);
			command.Parameters.Add (arch_param);
			command.Parameters.Add (relation_param);
			command.Parameters.Add (catalog_param);
			command.Parameters.Add (glob_param);
			command.Parameters.Add (importance_param);
			command.Parameters.Add (importance_gteq_param);
			
			ResolvableDep spec = resolvableLock.Dependency;
			
			// Arch, operation and importance are stored as their enum integer values. The id
			// column is left out so SQLite assigns it.
			name_param.Value        = spec.Name;
			version_param.Value     = spec.Version;
			release_param.Value     = spec.Release;
			epoch_param.Value       = spec.Epoch;
			arch_param.Value        = (int) spec.Arch;
			relation_param.Value    = (int) spec.Operation;
			catalog_param.Value     = resolvableLock.Catalog;
			glob_param.Value        = resolvableLock.Glob;
			importance_param.Value  = (int) resolvableLock.Importance;
			// The bool becomes 1 or 0; RowToResolvableLock turns any nonzero value back into true.
			importance_gteq_param.Value   = resolvableLock.ImportanceGreaterOrEqual ? 1 : 0;

			Database.GetLock (false);
			try {
				command.ExecuteNonQuery ();
			} finally {
				Database.ReleaseLock (false);
				command.Dispose ();
			}

		}

		public static void RemoveLock (int lockId)
		{
			// lockId is an int, so formatting it into the SQL needs no quoting. An id with no
			// matching row deletes nothing.
			string sql = String.Format ("DELETE FROM locks WHERE id = {0}", lockId);
			IDbCommand command = Database.Connection.CreateCommand ();
			
			command.CommandText = sql;

			Database.GetLock (false);
			try {
				command.ExecuteNonQuery ();
			} finally {
				Database.ReleaseLock (false);
				command.Dispose ();
			}
		}

		//    0         1     2        3        4      5     6        7      8      9          10
		// SELECT id, name, version, release, epoch, arch, relation, catalog, glob, importance, importance_gteq
		
		private static ResolvableLock RowToResolvableLock (IDataReader reader)
		{	
			// Rebuilds the dependency spec from columns 1 to 6, casting the stored integers back
			// to Arch and ResolvableOperation.
			ResolvableDep spec = new ResolvableDep ();
			spec.Name = reader.GetString (1);
			spec.Version = reader.GetString (2);
			spec.Release = reader.GetString (3);
			spec.Epoch = reader.GetInt32 (4);
			spec.Arch = (Arch) reader.GetInt32 (5);
			spec.Operation = (ResolvableOperation) reader.GetInt32 (6);
			
			ResolvableLock l = new ResolvableLock (spec);
			// The id and the remaining lock fields come from column 0 and columns 7 to 10.
			l.Id = reader.GetInt32(0);
			l.Catalog = reader.GetString (7);
			l.Glob = reader.GetString (8);
			l.Importance = (PackageImportance) reader.GetInt32 (9);
			l.ImportanceGreaterOrEqual = Convert.ToBoolean (reader.GetInt32 (10));
			
			return l;
		}

	}
}
