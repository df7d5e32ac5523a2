// Stand-in for the reader Mono.Data.SqliteClient hands out: rows already read into memory, with
// GetString giving null and GetInt32/GetInt64 giving 0 for a NULL column, and each converting
// whatever SQLite stored, as the packaging code expects. The rest hands on to a DataTableReader.
using System;
using System.Data;

namespace Mono.Data.SqliteClient
{
	public class SqliteDataReader : IDataReader
	{
		DataTableReader rows;

		public SqliteDataReader (DataTable table)
		{
			rows = table.CreateDataReader ();
		}

		public string GetString (int i)
		{
			object value = rows.GetValue (i);
			return value is DBNull ? null : Convert.ToString (value);
		}

		public int GetInt32 (int i)
		{
			object value = rows.GetValue (i);
			return value is DBNull ? 0 : Convert.ToInt32 (value);
		}

		public long GetInt64 (int i)
		{
			object value = rows.GetValue (i);
			return value is DBNull ? 0 : Convert.ToInt64 (value);
		}

		public bool Read () { return rows.Read (); }
		public bool NextResult () { return rows.NextResult (); }
		public void Close () { rows.Close (); }
		public void Dispose () { rows.Dispose (); }
		public int Depth { get { return rows.Depth; } }
		public bool IsClosed { get { return rows.IsClosed; } }
		public int RecordsAffected { get { return rows.RecordsAffected; } }
		public DataTable GetSchemaTable () { return rows.GetSchemaTable (); }
		public int FieldCount { get { return rows.FieldCount; } }
		public object this [int i] { get { return rows [i]; } }
		/// <summary>
		/// Columns here carry default names such as Column1, because SqliteCommand adds them
		/// unnamed. Lookups by name, GetName and GetOrdinal therefore miss the query's column
		/// names, which Mono.Data.SqliteClient's reader uses.
		/// </summary>
		public object this [string name] { get { return rows [name]; } }
		public string GetName (int i) { return rows.GetName (i); }
		public int GetOrdinal (string name) { return rows.GetOrdinal (name); }
		public string GetDataTypeName (int i) { return rows.GetDataTypeName (i); }
		public Type GetFieldType (int i) { return rows.GetFieldType (i); }
		public object GetValue (int i) { return rows.GetValue (i); }
		public int GetValues (object [] values) { return rows.GetValues (values); }
		public bool IsDBNull (int i) { return rows.IsDBNull (i); }
		public bool GetBoolean (int i) { return rows.GetBoolean (i); }
		public byte GetByte (int i) { return rows.GetByte (i); }
		public long GetBytes (int i, long offset, byte [] buffer, int bufferOffset, int length) { return rows.GetBytes (i, offset, buffer, bufferOffset, length); }
		public char GetChar (int i) { return rows.GetChar (i); }
		public long GetChars (int i, long offset, char [] buffer, int bufferOffset, int length) { return rows.GetChars (i, offset, buffer, bufferOffset, length); }
		public Guid GetGuid (int i) { return rows.GetGuid (i); }
		public short GetInt16 (int i) { return rows.GetInt16 (i); }
		public float GetFloat (int i) { return rows.GetFloat (i); }
		public double GetDouble (int i) { return rows.GetDouble (i); }
		public decimal GetDecimal (int i) { return rows.GetDecimal (i); }
		public DateTime GetDateTime (int i) { return rows.GetDateTime (i); }
		public IDataReader GetData (int i) { return rows.GetData (i); }
	}
}
