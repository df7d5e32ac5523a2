/*
 * A resolvable carrying "do" and "undo" script text, loaded from the scripts table. GetById builds
 * a SELECT whose columns are the base resolvable fields followed by do_script and undo_script.
 * GetScripts runs it under the database lock, and FromSqlQuery reads the base fields from column 0
 * and the two script columns right after them. The column order built by GetSqlFields and the
 * indexes read in FromSqlQuery must stay in step.
 */
using System;
using System.Collections;
using System.Data;

using Novell.Talsario.Taldeto.Public;

namespace Novell.Talsario.Taldeto.Packaging
{
	public class Script : ResolvableBaseDB
	{	
		string doScript;
		string undoScript;

		public Script ()
		{
		}
		
		/// <summary>
		/// Their order must match the idx and idx + 1 reads in FromSqlQuery.
		/// </summary>
		protected static string[] ScriptSqlFields = new string [] { "do_script", "undo_script" };
		
		public string DoScript {
			get { return doScript; }
		}
		
		public string UndoScript {
			get { return undoScript; }
		}

		/* Static operations */
		public static Script GetById (long id)
		{
			string sql = string.Format ("{0} WHERE id = {1}", GetSqlQuery (), id);
			Script[] scripts = GetScripts (sql);
			// Returns the first row if several match, or null if none do.
			if (scripts.Length > 0)
				return scripts[0];
			return null;
		}
	
		static Script[] GetScripts (string sql)
		{
			IDbCommand command = Database.Connection.CreateCommand ();
			command.CommandText = sql;
			ArrayList scripts = new ArrayList ();
			
			// Acquired and released with the same argument. The finally block releases the lock
			// and disposes the command even if reading throws.
			Database.GetLock (true);
			
			try {
				IDataReader reader = command.ExecuteReader ();
				while (reader.Read ()) {
					Script s = FromSqlQuery (reader);
					scripts.Add (s);
				}
			} finally {
				Database.ReleaseLock (true);
				command.Dispose ();
			}
			
			return (Script[]) scripts.ToArray (typeof (Script));
		}

		static Script FromSqlQuery (IDataReader reader)
		{
			Script s = new Script ();
				
			ReadResolvableSqlFields (s, reader, 0);
			// The script columns start right after the base fields, as laid out by GetSqlFields.
			int idx = ResolvableSqlFields.Length;
			s.doScript = reader.GetString (idx);
			s.undoScript = reader.GetString (idx + 1);
			
			return s;
		}
		
		static string GetSqlQuery ()
		{
			string[] fields = GetSqlFields ();
			return String.Format ("SELECT {0} FROM scripts", String.Join (", ", fields));
		}
		
		/// <summary>
		/// Base resolvable columns first, then the script columns.
		/// </summary>
		static string[] GetSqlFields ()
		{
			string[] resolvable_fields = ResolvableSqlFields;
			string[] fields = new string [resolvable_fields.Length + ScriptSqlFields.Length];

			resolvable_fields.CopyTo (fields, 0);
			ScriptSqlFields.CopyTo (fields, resolvable_fields.Length);
			return fields;
		}
		
	}
}
