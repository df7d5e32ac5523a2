// Stand-in for Mono.Data.SqliteClient.SqliteCommand over Mono.Data.Sqlite's command. SQL errors
// come out as SqliteExecutionException, an ApplicationException, as the packaging code catches
// them; readers are read to the end at once, so no statement stays open behind them.
using System;
using System.Collections;
using System.Data;

namespace Mono.Data.SqliteClient
{
	public class SqliteCommand : IDbCommand
	{
		SqliteConnection connection;
		Mono.Data.Sqlite.SqliteCommand inner;
		SqliteParameterCollection parameters;

		internal SqliteCommand (SqliteConnection connection)
		{
			this.connection = connection;
			inner = connection.inner.CreateCommand ();
			parameters = new SqliteParameterCollection (inner.Parameters);
		}

		/// <summary>
		/// The row id of the last insert made on this command's connection.
		/// </summary>
		public int LastInsertRowID ()
		{
			return connection.LastInsertRowId;
		}

		public string CommandText {
			get { return inner.CommandText; }
			set { inner.CommandText = value; }
		}

		public int CommandTimeout {
			get { return inner.CommandTimeout; }
			set { inner.CommandTimeout = value; }
		}

		public CommandType CommandType {
			get { return inner.CommandType; }
			set { inner.CommandType = value; }
		}

		public IDbConnection Connection {
			get { return connection; }
			set { throw new NotSupportedException (); }
		}

		public IDataParameterCollection Parameters {
			get { return parameters; }
		}

		public IDbTransaction Transaction {
			get { return inner.Transaction; }
			set { throw new NotSupportedException (); }
		}

		public UpdateRowSource UpdatedRowSource {
			get { return inner.UpdatedRowSource; }
			set { inner.UpdatedRowSource = value; }
		}

		public void Cancel ()
		{
			inner.Cancel ();
		}

		public IDbDataParameter CreateParameter ()
		{
			return new SqliteParameter (null, DbType.String);
		}

		public void Prepare ()
		{
			try {
				inner.Prepare ();
			} catch (Mono.Data.Sqlite.SqliteException e) {
				throw new SqliteExecutionException (e);
			}
		}

		public int ExecuteNonQuery ()
		{
			try {
				return inner.ExecuteNonQuery ();
			} catch (Mono.Data.Sqlite.SqliteException e) {
				throw new SqliteExecutionException (e);
			}
		}

		public object ExecuteScalar ()
		{
			try {
				return inner.ExecuteScalar ();
			} catch (Mono.Data.Sqlite.SqliteException e) {
				throw new SqliteExecutionException (e);
			}
		}

		public IDataReader ExecuteReader ()
		{
			return ExecuteReader (CommandBehavior.Default);
		}

		public IDataReader ExecuteReader (CommandBehavior behavior)
		{
			// Unnamed columns, since a join may give two columns the same name; the code reads
			// by position.
			DataTable table = new DataTable ();
			try {
				using (IDataReader reader = inner.ExecuteReader (behavior)) {
					for (int i = 0; i < reader.FieldCount; i++)
						table.Columns.Add (new DataColumn (null, typeof (object)));
					object [] values = new object [reader.FieldCount];
					while (reader.Read ()) {
						reader.GetValues (values);
						table.Rows.Add (values);
					}
				}
			} catch (Mono.Data.Sqlite.SqliteException e) {
				throw new SqliteExecutionException (e);
			}
			return new SqliteDataReader (table);
		}

		public void Dispose ()
		{
			inner.Dispose ();
		}
	}

	/// <summary>
	/// The parameters of a command; each one added is also added to the command underneath.
	/// </summary>
	public class SqliteParameterCollection : ArrayList, IDataParameterCollection
	{
		Mono.Data.Sqlite.SqliteParameterCollection inner;

		internal SqliteParameterCollection (Mono.Data.Sqlite.SqliteParameterCollection inner)
		{
			this.inner = inner;
		}

		public override int Add (object value)
		{
			inner.Add (((SqliteParameter) value).inner);
			return base.Add (value);
		}

		public bool Contains (string parameterName)
		{
			return IndexOf (parameterName) != -1;
		}

		public int IndexOf (string parameterName)
		{
			for (int i = 0; i < Count; i++)
				if (((SqliteParameter) this [i]).ParameterName == parameterName)
					return i;
			return -1;
		}

		public void RemoveAt (string parameterName)
		{
			throw new NotSupportedException ();
		}

		public object this [string parameterName] {
			get { return this [IndexOf (parameterName)]; }
			set { throw new NotSupportedException (); }
		}
	}

	/// <summary>
	/// An SQL error, raised as an ApplicationException.
	/// </summary>
	public class SqliteExecutionException : ApplicationException
	{
		public SqliteExecutionException (Exception inner) : base (inner.Message, inner)
		{
		}
	}
}
