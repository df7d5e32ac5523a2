// Stand-in for Mono.Data.SqliteClient.SqliteParameter: a Mono.Data.Sqlite parameter underneath,
// so a value set here reaches the command it was added to.
using System;
using System.Data;

namespace Mono.Data.SqliteClient
{
	public class SqliteParameter : IDbDataParameter
	{
		internal Mono.Data.Sqlite.SqliteParameter inner;

		public SqliteParameter (string name, DbType type)
		{
			inner = new Mono.Data.Sqlite.SqliteParameter (name, type);
		}

		public object Value {
			get { return inner.Value; }
			set { inner.Value = value; }
		}

		public string ParameterName {
			get { return inner.ParameterName; }
			set { inner.ParameterName = value; }
		}

		public DbType DbType {
			get { return inner.DbType; }
			set { inner.DbType = value; }
		}

		public ParameterDirection Direction {
			get { return inner.Direction; }
			set { inner.Direction = value; }
		}

		public bool IsNullable {
			get { return inner.IsNullable; }
		}

		public string SourceColumn {
			get { return inner.SourceColumn; }
			set { inner.SourceColumn = value; }
		}

		public DataRowVersion SourceVersion {
			get { return inner.SourceVersion; }
			set { inner.SourceVersion = value; }
		}

		/// <summary>
		/// Precision and Scale are always 0 here and setting them throws NotSupportedException,
		/// whereas Mono.Data.SqliteClient's parameter stores the values.
		/// </summary>
		public byte Precision {
			get { return 0; }
			set { throw new NotSupportedException (); }
		}

		public byte Scale {
			get { return 0; }
			set { throw new NotSupportedException (); }
		}

		public int Size {
			get { return inner.Size; }
			set { inner.Size = value; }
		}
	}
}
