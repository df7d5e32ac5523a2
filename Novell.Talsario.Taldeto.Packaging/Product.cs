/*
 * Loads product rows from the products table into Product objects with the base resolvable fields
 * plus summary and description. GetSqlQuery lists the base columns followed by ProductSqlFields.
 * GetProducts runs the SELECT under the database lock, and FromSqlQuery maps each row by position.
 * Query, QueryLatest and GetLatestProduct read every product and filter them in memory with the
 * shared engine.
 */
using System;
using System.Collections;
using System.Data;
using Mono.Unix.Native;
using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto.Packaging
{
	public class Product : ResolvableBaseDB  {
		#region Static stuff

		private static ResolvableQuery engine =
			new ResolvableQuery(typeof(Product));
		/// <summary>
		/// FromSqlQuery reads these by position right after the base fields.
		/// </summary>
		protected static string[] ProductSqlFields = {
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
		/// Keeps the match that CompareTo ranks highest, and the first one read on a tie.
		/// Unsubscribed catalogs are skipped when subscribedOnly is set, and the result is null
		/// when none is left.
		/// </summary>
		public static Product GetLatestProduct(string name, bool subscribedOnly)
		{
			Product latest = null;
			foreach (Product p in Query(new object[] {"Name", QueryType.Equal, name})) {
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
		public static Product GetById(long id)
		{
			string sql = String.Format("{0} WHERE id = {1}", GetSqlQuery(), id);
			Product[] products = GetProducts(sql);
			if (products.Length > 0) {
				return products[0];
			}
			return null;
		}

		public static Product[] GetAll()
		{
			return GetProducts(GetSqlQuery());
		}

		private static Product[] GetProducts(string sql)
		{
			IDbCommand cmd = Database.Connection.CreateCommand();
			cmd.CommandText = sql;
			ArrayList products = new ArrayList();

			// The lock is released and the command disposed in finally, even when a row fails to
			// map.
			Database.GetLock(true);
			try {
				IDataReader reader = cmd.ExecuteReader();
				while (reader.Read()) {
					Product p = FromSqlQuery(reader);
					products.Add(p);
				}
			} finally {
				Database.ReleaseLock(true);
				cmd.Dispose();
			}

			return (Product[]) products.ToArray(typeof(Product));
		}

		private static Product FromSqlQuery(IDataReader reader)
		{
			Product p = new Product();
			int i;

			// Example: with 10 base columns, summary is column 10 and description is column 11.
			ReadResolvableSqlFields(p, reader, 0);
			i = ResolvableSqlFields.Length;

			p.summary = reader.GetString(i);
			p.description = reader.GetString(i + 1);

			return p;
		}

		private static string GetSqlQuery()
		{
			string[] fields = GetSqlFields();
						
			return String.Format("SELECT {0} FROM products", String.Join(", ", fields));
		}

		private static string[] GetSqlFields()
		{
			string[] baseFields = ResolvableSqlFields;
			string[] fields = new string [baseFields.Length + ProductSqlFields.Length];
			baseFields.CopyTo(fields, 0);
			ProductSqlFields.CopyTo(fields, baseFields.Length);

			return fields;
		}

		#endregion
	}
}
