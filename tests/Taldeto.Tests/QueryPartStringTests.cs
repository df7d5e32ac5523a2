/*
 * Checks QueryPartString matching on a public field: ContainsWord with IgnoreCase finds "lib" in
 * "The LIB-x tool", while a null Summary fails both Contains and NotContains.
 */
using Novell.Talsario.Taldeto;
using Xunit;

namespace Taldeto.Tests
{
	public class QueryPartStringTests
	{
		public class Item
		{
			public string Summary;
		}

		[Fact]
		public void WordsIgnoreCaseAndNullTextMatchesNothing ()
		{
			QueryPartString word = new QueryPartString (typeof (Item), "Summary", QueryType.ContainsWord, "lib") { IgnoreCase = true };
			Assert.True (word.IsMatch (new Item { Summary = "The LIB-x tool" }));
			Assert.False (new QueryPartString (typeof (Item), "Summary", QueryType.Contains, "x").IsMatch (new Item ()));
			Assert.False (new QueryPartString (typeof (Item), "Summary", QueryType.NotContains, "x").IsMatch (new Item ()));
		}
	}
}
