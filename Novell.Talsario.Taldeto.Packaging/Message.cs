/*
 * Loads Message rows from the messages table. GetById builds a SELECT that lists the inherited
 * resolvable columns followed by content, and runs it with the database lock held. Each row is
 * mapped through FromSqlQuery, which reads the inherited columns from index 0 and content right
 * after them.
 */
using System;
using System.Collections;
using System.Data;

namespace Novell.Talsario.Taldeto.Packaging {

	public class Message : ResolvableBaseDB {
		private string content;
		public Message ()
		{
		}

		/// <summary>
		/// The column order here must match the reads in FromSqlQuery, which takes content at the
		/// first index past the inherited fields.
		/// </summary>
		protected static string[] MessageSqlFields =
			new string[] {"content"};

		public string Content {
			get { return content; }
		}

		public static Message GetById (long id)
		{
			string sql = string.Format ("{0} WHERE id = {1}",
							  GetSqlQuery (),
							  id);

			Message[] msgs = GetMessages (sql);
			// Only the first row read is returned; when no row has the id, the result is null.
			if (msgs.Length > 0) {
				return msgs [0];
			}

			return null;
		}

		private static Message[] GetMessages (string sql)
		{
			IDbCommand cmd = Database.Connection.CreateCommand ();
			cmd.CommandText = sql;

			ArrayList res = new ArrayList ();
			// The lock is released and the command disposed in finally, so a failing query does
			// not leave the lock held.
			Database.GetLock (true);
			try {
				IDataReader reader = cmd.ExecuteReader ();
				while (reader.Read ()) {
					Message p = FromSqlQuery (reader);
					res.Add (p);
				}
			} finally {
				Database.ReleaseLock (true);
				cmd.Dispose ();
			}

			return (Message[])res.ToArray (typeof(Message));
		}

		private static Message FromSqlQuery (IDataReader reader)
		{
			Message p = new Message ();

			ReadResolvableSqlFields (p, reader, 0);

			// With, say, three inherited fields, content sits at index 3, because GetSqlFields
			// appends MessageSqlFields after them.
			int idx = ResolvableSqlFields.Length;

			p.content = reader.GetString (idx + 0);

			return p;
		}

		private static string GetSqlQuery ()
		{
			string[] fields = GetSqlFields ();
			return string.Format ("SELECT {0} FROM messages", string.Join (", ", fields));
		}

		private static string[] GetSqlFields ()
		{
			string[] resolv_fields = ResolvableSqlFields;
			string[] fields = new string[resolv_fields.Length + MessageSqlFields.Length];
			resolv_fields.CopyTo (fields, 0);
			MessageSqlFields.CopyTo (fields, resolv_fields.Length);
			return fields;
		}
	}

}
