/*
 * Walks a BlockingCollection through MultiEnumerable and then adds to it. The Add must still
 * succeed after the walk.
 */
using System.Collections.Concurrent;
using Novell.Talsario.Taldeto;
using Xunit;

namespace Taldeto.Tests
{
	public class MultiEnumerableTests
	{
		[Fact]
		public void AWalkLeavesTheCollectionsItWalkedUsable ()
		{
			BlockingCollection<int> numbers = new BlockingCollection<int> { 1 };
			foreach (object o in new MultiEnumerable (numbers))
				Assert.Equal (1, o);
			numbers.Add (2);
		}
	}
}
