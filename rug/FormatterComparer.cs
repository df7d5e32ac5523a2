/*
 * Orders string-array rows case-insensitively by the one column fixed at construction; each
 * compared object must be a string[] that has that index.
 */
using System.Collections;

namespace Novell.Talsario.Rug {
	class FormatterComparer : IComparer {
		private int sort_col;
		
		public FormatterComparer(int sort_col) {
			this.sort_col = sort_col;
		}
		
		int IComparer.Compare(object x, object y) {
			string[] x_array = (string[])x;
			string[] y_array = (string[])y;
			
			return new CaseInsensitiveComparer().Compare(x_array[sort_col], y_array[sort_col]);
		}
	}
}
