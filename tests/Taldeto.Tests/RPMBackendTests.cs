using System.Reflection;
using System.Runtime.Serialization;
using Novell.Talsario.Taldeto.Packaging;
using Xunit;

namespace Taldeto.Tests
{
	/// <summary>
	/// The managed RPM version order, used when librpm cannot be loaded, and version parsing.
	/// </summary>
	public class RPMBackendTests
	{
		static RPMBackend backend = (RPMBackend) FormatterServices.GetUninitializedObject (typeof (RedCarpetBackend));

		static int Managed (string a, string b)
		{
			return (int) typeof (RPMBackend).GetMethod ("VercmpManaged", BindingFlags.NonPublic | BindingFlags.Instance).Invoke (backend, new object [] { a, b });
		}

		[Fact]
		public void ManagedOrderTreatsSeparatorsAndLettersAsLibrpmDoes ()
		{
			Assert.True (Managed ("1.", "1.0") < 0);
			Assert.Equal (0, Managed ("1_0", "1.0"));
			Assert.True (Managed ("1.0a", "1.0B") > 0);
		}

		[Fact]
		public void ParseVersionLeavesTheColonWithTheEpoch ()
		{
			int epoch;
			string version, release;
			backend.ParseVersion ("2:1.0-3", out epoch, out version, out release);
			Assert.Equal ("2 1.0 3", epoch + " " + version + " " + release);
		}
	}
}
