namespace Novell.Talsario.Taldeto {
	/// <summary>
	/// Operators of query terms. The packaging code spells equality several ways; each spelling
	/// is the same value.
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
		Or,
		Is = Equal,
		EqualTo = Equal,
		equal = Equal,
		EquAny = Equal,
		NotEqualTo = NotEqual
	}
}
