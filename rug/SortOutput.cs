namespace Novell.Talsario.Rug {
	/// <summary>
	/// The column listings are sorted by.
	/// </summary>
	public enum SortOutput {
		ByName,
		ByCatalog
	}
}
