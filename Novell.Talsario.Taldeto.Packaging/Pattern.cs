/*
 * Loads pattern rows from the patterns table into Pattern objects, each carrying the base
 * resolvable fields plus summary and description. Each lookup builds a SELECT from the base
 * columns followed by PatternSqlFields. GetPatterns runs it under the database lock, and
 * FromSqlQuery maps each row by position. Query, QueryLatest and GetLatestPattern read every
 * pattern and filter them in memory with the shared engine.
 */
using System;
using System.Collections;
using System.Data;
using Mono.Unix.Native;
using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto.Packaging
{
	public class Pattern : ResolvableBaseDB {
		#region Static stuff

		private static ResolvableQuery engine =
			new ResolvableQuery(typeof(Pattern));
		/// <summary>
		/// FromSqlQuery reads these two by position right after the base fields.
		/// </summary>
		protected static string[] PatternSqlFields = {
			"summary", "description"
		};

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
		/// Highest by CompareTo wins, and on a tie the first one read stays; null when nothing
		/// matches or every match is in an unsubscribed catalog while subscribedOnly is set.
		/// </summary>
		public static Pattern GetLatestPattern(string name, bool subscribedOnly)
		{
			Pattern latest = null;
			foreach (Pattern p in Query(new object[] {"Name", QueryType.Equal, name})) {
				if (subscribedOnly && !p.Catalog.IsSubscribed) {
					continue;
				}
				if (latest == null || p.CompareTo(latest) > 0) {
					latest = p;
				}
			}

			return latest;
		}

		/// <summary>
		/// Null when no row has this id; otherwise the first row read.
		/// </summary>
		public static Pattern GetById(long id)
		{
			string sql = String.Format("{0} WHERE id = {1}", GetSqlQuery(), id);
			Pattern[] patterns = GetPatterns(sql);
			if (patterns.Length > 0) {
				return patterns[0];
			}
			return null;
		}

		public static Pattern[] GetAll()
		{
			return GetPatterns(GetSqlQuery());
		}
		
		public static Pattern[] GetByCatalog(Catalog catalog)
		{
			// Doubling single quotes keeps the id inside the one quoted literal.
			string sql = String.Format("{0} WHERE catalog = '{1}'",
						   GetSqlQuery(),
						   String.Format("{0}", catalog.Id).Replace("'", "''"));
			return GetPatterns(sql);
		}
		
		private static Pattern[] GetPatterns(string sql)
		{
			IDbCommand cmd = Database.Connection.CreateCommand();
			cmd.CommandText = sql;
			ArrayList patterns = new ArrayList();

			// The lock is released and the command disposed in finally, even if mapping a row
			// throws.
			Database.GetLock(true);
			try {
				IDataReader reader = cmd.ExecuteReader();
				while (reader.Read()) {
					Pattern p = FromSqlQuery(reader);
					patterns.Add(p);
				}
			} finally {
				Database.ReleaseLock(true);
				cmd.Dispose();
			}

			return (Pattern[]) patterns.ToArray(typeof(Pattern));
		}

		private static Pattern FromSqlQuery(IDataReader reader)
		{
			Pattern p = new Pattern();
			int i;

			// With N base columns, summary is column N and description is N plus one.
			ReadResolvableSqlFields(p, reader, 0);
			i = ResolvableSqlFields.Length;

			p.summary = reader.GetString(i);
			p.description = reader.GetString(i + 1);

			return p;
		}

		private static string GetSqlQuery()
		{
			string[] fields = GetSqlFields();
						
			return String.Format("SELECT {0} FROM patterns", String.Join(", ", fields));
		}

		private static string[] GetSqlFields()
		{
			string[] baseFields = ResolvableSqlFields;
			string[] fields = new string [baseFields.Length + PatternSqlFields.Length];
			baseFields.CopyTo(fields, 0);
			PatternSqlFields.CopyTo(fields, baseFields.Length);

			return fields;
		}

		#endregion
	}
}
