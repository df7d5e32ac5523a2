/// <summary>
/// Entry point that only writes one fixed unsupported-runtime message to the console.
/// </summary>
internal class UnsupportedRuntimeNotice
{
	private static void Main ()
	{
		System.Console.WriteLine ("mbas is not supported in Mono 1.1.13.xx");
	}
}
