using System;
using System.Data;
using System.IO;
using System.Runtime.Serialization;
using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Packaging;
using Xunit;

namespace Taldeto.Tests
{
	/// <summary>
	/// The packaging database in this process, on a new file; tests that use it share the
	/// "database" collection, since its connection and transaction are static.
	/// </summary>
	[Collection ("database")]
	public class DatabaseTests
	{
		public static void Open ()
		{
			if (DaemonProperties.Target == null)
				DaemonProperties.Target = Novell.Talsario.Taldeto.Public.OSTarget.Empty;
			if (Backend.Current == null)
				Backend.Current = (Backend) FormatterServices.GetUninitializedObject (typeof (RedCarpetBackend));
			if (Database.Connection != null)
				return;
			Database.Open (String.Format ("URI=file:{0},Version=3", Path.GetTempFileName ()));
			Database.CreateTables ();
		}

		public static void Exec (string sql)
		{
			using (IDbCommand command = Database.Connection.CreateCommand ()) {
				command.CommandText = sql;
				command.ExecuteNonQuery ();
			}
		}

		[Fact]
		public void AFailedInsertInACatalogBatchStillEndsItsTransaction ()
		{
			Open ();
			Catalog c = new Catalog ("n", "d");
			Assert.ThrowsAny<Exception> (() => Database.AddCatalog (new [] { c, c }));
			Database.Begin ();
			Database.Commit ();
		}
	}
}
