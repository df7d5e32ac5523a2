using System;
using System.Collections;
using System.Text;

namespace Novell.Talsario.Rug {
	/// <summary>
	/// Prints rows as a table with aligned columns separated by " | "; with headers, a header
	/// line and a rule come first. Values are kept as strings so FormatterComparer can sort them.
	/// </summary>
	public class Formatter {
		string [] headers;
		int columns;
		ArrayList rows = new ArrayList ();
		int sort_column = -1;

		// A table without a header line.
		public Formatter (int columns)
		{
			this.columns = columns;
		}

		public Formatter (params string [] headers)
		{
			this.headers = headers;
			this.columns = headers.Length;
		}

		/// <summary>
		/// The column rows are sorted by when printed; -1 keeps the order they were added in.
		/// </summary>
		public int SortColumn {
			get { return sort_column; }
			set { sort_column = value; }
		}

		public int Count {
			get { return rows.Count; }
		}

		/// <summary>
		/// Missing or null values print as empty cells.
		/// </summary>
		public void AddRow (params object [] row)
		{
			string [] cells = new string [columns];

			for (int i = 0; i < columns; i++) {
				if (row != null && i < row.Length && row [i] != null)
					cells [i] = row [i].ToString ();
				else
					cells [i] = "";
			}

			rows.Add (cells);
		}

		static void Measure (int [] widths, string [] row)
		{
			for (int i = 0; i < widths.Length; i++) {
				int len = row [i] == null ? 0 : row [i].Length;
				if (len > widths [i])
					widths [i] = len;
			}
		}

		// Lines carry no trailing blanks.
		static void AppendRow (StringBuilder sb, int [] widths, string [] row)
		{
			StringBuilder line = new StringBuilder ();

			for (int i = 0; i < widths.Length; i++) {
				string cell = row [i] == null ? "" : row [i];

				if (i > 0)
					line.Append (" | ");

				line.Append (cell.PadRight (widths [i]));
			}

			sb.Append (line.ToString ().TrimEnd (' '));
			sb.Append ('\n');
		}

		public override string ToString ()
		{
			ArrayList sorted = new ArrayList (rows);

			if (sort_column >= 0 && sort_column < columns)
				sorted.Sort (new FormatterComparer (sort_column));

			int [] widths = new int [columns];

			if (headers != null)
				Measure (widths, headers);

			foreach (string [] row in sorted)
				Measure (widths, row);

			StringBuilder sb = new StringBuilder ();

			if (headers != null) {
				AppendRow (sb, widths, headers);

				for (int i = 0; i < columns; i++) {
					if (i > 0)
						sb.Append ("-+-");
					sb.Append ('-', widths [i]);
				}

				sb.Append ('\n');
			}

			foreach (string [] row in sorted)
				AppendRow (sb, widths, row);

			// Callers print the table with WriteLine, which ends the last line.
			if (sb.Length > 0)
				sb.Length--;

			return sb.ToString ();
		}
	}
}
