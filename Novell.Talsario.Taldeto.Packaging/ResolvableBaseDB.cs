/*
 * Reads a resolvable's dependencies on demand. Each of the four dependency properties runs a query
 * on the dependencies table, filtered by this object's id and one dependency kind, and returns a
 * fresh array. Every property read therefore hits the database.
 */
using System;
using System.Collections;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;
using System.Data;

namespace Novell.Talsario.Taldeto.Packaging {

	public abstract class ResolvableBaseDB : ResolvableBase
	{
		protected ResolvableBaseDB ()
		{
		}

		public override ICollection Requires {
			get { return ReadDependencies (SqlDep.Require); }
		}

		public override ICollection Provides {
			get { return ReadDependencies (SqlDep.Provide); }
		}

		public override ICollection Conflicts {
			get { return ReadDependencies (SqlDep.Conflict); }
		}

		public override ICollection Obsoletes {
			get { return ReadDependencies (SqlDep.Obsolete); }
		}

		private ResolvableDep[] ReadDependencies (SqlDep type)
		{
			// The reads below go by position in this SELECT list: epoch comes from 3, and arch,
			// relation and target from 4 to 6. Reordering the columns here means changing each
			// index used with GetString and GetInt32.
			string sql = string.Format ("SELECT name, version, release, epoch, arch, relation, dep_target FROM dependencies WHERE resolvable_id = {0} AND dep_type = {1}", id, (int)type);

			ResolvableDepCollection c = new ResolvableDepCollection ();
			
			IDbCommand cmd = Database.Connection.CreateCommand ();
			cmd.CommandText = sql;
			
			Database.GetLock (true);
			try {
				using (IDataReader reader = cmd.ExecuteReader ()) {
					while (reader.Read ()) {
						ResolvableDep d = new ResolvableDep ();

						d.Name = reader.GetString (0);
						d.Epoch = reader.GetInt32 (3);
						d.Version = reader.GetString (1);
						d.Release = reader.GetString (2);
						d.Arch = (Arch) reader.GetInt32 (4);
						d.Operation = (ResolvableOperation)reader.GetInt32 (5);
						d.Target = (ResolvableType)reader.GetInt32 (6);

						c.Add (d);
					}
				}
			} finally {
				Database.ReleaseLock (true);
				cmd.Dispose ();
			}

			return c.ToArray ();
		}
	}
}
