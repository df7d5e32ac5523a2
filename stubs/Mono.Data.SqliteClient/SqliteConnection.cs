// Stand-in for Mono.Data.SqliteClient.SqliteConnection: hands on to Mono.Data.Sqlite's connection
// and adds LastInsertRowId, which that one lacks.
using System;
using System.Data;

namespace Mono.Data.SqliteClient
{
	public class SqliteConnection : IDbConnection
	{
		internal Mono.Data.Sqlite.SqliteConnection inner;

		public SqliteConnection (string connectionString)
		{
			inner = new Mono.Data.Sqlite.SqliteConnection (connectionString);
		}

		/// <summary>
		/// The row id of the last insert made on this connection.
		/// </summary>
		public int LastInsertRowId {
			get {
				using (IDbCommand command = inner.CreateCommand ()) {
					command.CommandText = "SELECT last_insert_rowid()";
					return Convert.ToInt32 (command.ExecuteScalar ());
				}
			}
		}

		public string ConnectionString {
			get { return inner.ConnectionString; }
			set { inner.ConnectionString = value; }
		}

		public int ConnectionTimeout {
			get { return inner.ConnectionTimeout; }
		}

		public string Database {
			get { return inner.Database; }
		}

		public ConnectionState State {
			get { return inner.State; }
		}

		public IDbTransaction BeginTransaction ()
		{
			return inner.BeginTransaction ();
		}

		public IDbTransaction BeginTransaction (IsolationLevel il)
		{
			return inner.BeginTransaction (il);
		}

		public void ChangeDatabase (string databaseName)
		{
			inner.ChangeDatabase (databaseName);
		}

		public void Open ()
		{
			inner.Open ();
		}

		public void Close ()
		{
			inner.Close ();
		}

		public IDbCommand CreateCommand ()
		{
			return new SqliteCommand (this);
		}

		public void Dispose ()
		{
			inner.Dispose ();
		}
	}
}
