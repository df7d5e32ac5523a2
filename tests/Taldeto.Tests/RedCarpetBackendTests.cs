using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Novell.Talsario.Taldeto.Packaging;
using Xunit;
using TransactionFlags = Novell.Talsario.Taldeto.Packaging.Public.TransactionFlags;

namespace Taldeto.Tests
{
	[Collection ("database")]
	public class RedCarpetBackendTests
	{
		/// <summary>
		/// Without a database the transactions table cannot be filled, and a transaction then
		/// lets the next resolve, verify or transaction in. The test closes the database that the
		/// other tests of its collection open again.
		/// </summary>
		[Fact]
		public void ATransactionThatDoesNotStartLetsTheNextIn ()
		{
			RedCarpetBackend backend = (RedCarpetBackend) FormatterServices.GetUninitializedObject (typeof (RedCarpetBackend));
			IResolvable [] none = new IResolvable [0];
			Database.Close ();
			Assert.ThrowsAny<Exception> (() => backend.Transact (backend.TransactionProgress (), none, none, none, TransactionFlags.None));
			Assert.True (Task.Run (() => Assert.ThrowsAny<Exception> (() => backend.Verify ())).Wait (10000));
		}
	}
}
