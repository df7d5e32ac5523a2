namespace Novell.Talsario.Taldeto {
	/// <summary>
	/// Operators of query terms.
	/// </summary>
	public enum QueryType {
		Equal,
		NotEqual,
		Contains,
		ContainsWord,
		NotContains,
		NotContainsWord,
		GreaterThan,
		LessThan,
		GreaterThanOrEqualTo,
		LessThanOrEqualTo,
		And,
		Or
	}
}
