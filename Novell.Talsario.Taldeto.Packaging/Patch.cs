/*
 * Loads patch rows from the patches table into Patch objects and answers lookups by name, id,
 * catalog and pending update. Each lookup builds one SELECT whose columns are the base resolvable
 * fields followed by PatchSqlFields. GetPatches runs it under the database lock, and FromSqlQuery
 * maps each row by those same positions. Query, GetLatestPatch and GetUpdates read every patch
 * first and then filter in memory.
 */
using System;
using System.Collections;
using System.Data;
using Mono.Unix.Native;
using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Packaging.Public;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto.Packaging
{
	public class Patch : ResolvableBaseDB
	{
		private string patchId;
		private DateTime creationTime;
		private bool rebootRequired = false;
		private bool restartRequired = false;
		private bool interactive = false;

		#region Static stuff

		/// <summary>
		/// Shared by all Query overloads; it filters arrays already read by GetAll and builds no
		/// SQL itself.
		/// </summary>
		private static ResolvableQuery engine =
			new ResolvableQuery(typeof(Patch));
		/// <summary>
		/// FromSqlQuery reads these by position right after the base fields, so any change here
		/// needs the same change there.
		/// </summary>
		protected static string[] PatchSqlFields = {
			"patch_id", "creation_time", "reboot", "restart", "interactive",
			"summary", "description"
		};

		#endregion

		#region Properties

		public string PatchId { get { return patchId; } }
		public DateTime CreationTime { get { return creationTime; } }
		public bool RebootRequired { get { return rebootRequired; } }
		public bool RestartRequired { get { return restartRequired; } }
		public bool IsInteractive { get { return interactive; } }

		#endregion

		#region Query

		public static IEnumerable Query(IList query)
		{
			return engine.Query(GetAll(), query);
		}

		public static IEnumerable Query(params object[] query)
		{
			return engine.Query(GetAll(), query);
		}
		
		public static IEnumerable QueryLatest(IList query)
		{
			return PackageManager.FilterResolvables(engine.Query(GetAll(), query));
		}

		/// <summary>
		/// Keeps the candidate that CompareTo ranks highest, skipping unsubscribed catalogs when
		/// subscribedOnly is set, and returns null when none is left. Only a strictly greater one
		/// replaces the pick, so on a tie the first one read stays.
		/// </summary>
		public static Patch GetLatestPatch(string name, bool subscribedOnly)
		{
			Patch latest = null;
			foreach (Patch p in Query(new object[] {"Name", QueryType.Equal, name})) {
				if (subscribedOnly && !p.Catalog.IsSubscribed) {
					continue;
				}
				if (latest == null || p.CompareTo(latest) > 0) {
					latest = p;
				}
			}

			return latest;
        }


        public static Patch[] GetUpdates()
        {
            return GetUpdates(null);
        }

        /// <summary>
        /// For each name, keeps the newest candidate that is either satisfied or newer than the
        /// installed patch of that name; a null catalog means all patches. Example: installed foo 1
        /// with unsatisfied candidates foo 2 and foo 3 yields foo 3, while a name with nothing
        /// installed and nothing satisfied yields nothing.
        /// </summary>
        public static Patch[] GetUpdates(Catalog catalog)
        {
            Hashtable installed = new Hashtable();
            Hashtable updates = new Hashtable();

            // If two installed patches share a name, the one read last is the one candidates are
            // compared with.
            foreach (Patch p in Query("IsInstalled", "is", true)) {
                installed[p.Name] = p;
            }

            Patch[] candidates = (catalog == null)
                ? GetAll()
                : GetByCatalog(catalog);

            foreach (Patch p in candidates) {
                Patch i = installed[p.Name] as Patch;
                Patch u = updates[p.Name] as Patch;

                // An installed candidate takes the name unless a newer candidate already has it;
                // a newer one read later replaces it, so row order does not matter.
                if (p.Status == ResolvableStatus.Satisfied) {
                    if (u == null || p.CompareTo(u) > 0) {
                        updates[p.Name] = p;
                    }
                    continue;
                } else if (i != null && p.CompareTo(i) > 0) {
                    if (u == null || p.CompareTo(u) > 0) {
                        updates[p.Name] = p;
                    }
                }
            }

            return (Patch[]) new ArrayList(updates.Values).ToArray(typeof(Patch));
        }

		/// <summary>
		/// Null when no row has this id; if several do, the first one read is returned.
		/// </summary>
		public static Patch GetById(long id)
		{
			string sql = String.Format("{0} WHERE id = {1}", GetSqlQuery(), id);
			Patch[] patches = GetPatches(sql);
			if (patches.Length > 0) {
				return patches[0];
			}
			return null;
		}

		public static Patch[] GetAll()
		{
			return GetPatches(GetSqlQuery());
		}
		
		public static Patch[] GetByCatalog(Catalog catalog)
		{
			// Single quotes in the catalog id are doubled so the id stays inside the one quoted
			// literal.
			string sql = String.Format("{0} WHERE catalog = '{1}'",
						   GetSqlQuery(),
						   String.Format("{0}", catalog.Id).Replace("'", "''"));
			return GetPatches(sql);
		}
		
		private static Patch[] GetPatches(string sql)
		{
			IDbCommand cmd = Database.Connection.CreateCommand();
			cmd.CommandText = sql;
			ArrayList patches = new ArrayList();

			// The lock is released in finally, together with disposing the command, even if
			// mapping a row throws; the using block closes the reader before that.
			Database.GetLock(true);
			try {
				using (IDataReader reader = cmd.ExecuteReader()) {
					while (reader.Read()) {
						Patch p = FromSqlQuery(reader);
						patches.Add(p);
					}
				}
			} finally {
				Database.ReleaseLock(true);
				cmd.Dispose();
			}

			return (Patch[]) patches.ToArray(typeof(Patch));
		}

		private static Patch FromSqlQuery(IDataReader reader)
		{
			Patch p = new Patch();
			int i;

			// Base fields take columns 0 to ResolvableSqlFields.Length minus one. Example: with 10
			// base fields, patch_id is column 10 and description is column 16. Each flag is an
			// integer where any nonzero value means true.
			ReadResolvableSqlFields(p, reader, 0);
			i = ResolvableSqlFields.Length;

			p.patchId = reader.GetString(i);
			p.creationTime = NativeConvert.ToDateTime(reader.GetInt64(i + 1));
			p.rebootRequired = Convert.ToBoolean(reader.GetInt32(i + 2));
			p.restartRequired = Convert.ToBoolean(reader.GetInt32(i + 3));
			p.interactive = Convert.ToBoolean(reader.GetInt32(i + 4));
			p.summary = reader.GetString(i + 5);
			p.description = reader.GetString(i + 6);

			return p;
		}

		private static string GetSqlQuery()
		{
			string[] fields = GetSqlFields();
						
			return String.Format("SELECT {0} FROM patches", String.Join(", ", fields));
		}

		private static string[] GetSqlFields()
		{
			string[] baseFields = ResolvableSqlFields;
			string[] fields = new string [baseFields.Length + PatchSqlFields.Length];
			baseFields.CopyTo(fields, 0);
			PatchSqlFields.CopyTo(fields, baseFields.Length);

			return fields;
		}

		#endregion
	}
}
