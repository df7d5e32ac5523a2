/*
 * Registers a test command with a --tag option and parses a line that gives --tag twice. The later
 * value must win, and only the word no option consumed may reach Execute.
 */
using Novell.Talsario.Utility;
using Xunit;

namespace Taldeto.Tests
{
	public class CommandLineParserTests
	{
		public class TagCommand : ICommand
		{
			public static TagCommand Last;
			public static string [] Arguments;

			[Option ("", "tag")]
			public string Tag;

			public string Name { get { return "tag-test"; } }
			public string Alias { get { return null; } }
			public string Description { get { return ""; } }
			string ICommand.Arguments { get { return ""; } }
			public string Category { get { return ""; } }

			public void Execute (string [] arguments)
			{
				// Execute keeps the parsed instance and its leftover arguments in static fields so
				// the test can read them after Parse returns.
				Last = this;
				Arguments = arguments;
			}
		}

		[Fact]
		public void ARepeatedOptionTakesItsNextValue ()
		{
			CommandLineParser.AutoRegister (typeof (TagCommand));
			CommandLineParser.Parse ("test", new string [] { "tag-test", "--tag", "a", "--tag", "b", "plain" });
			Assert.Equal ("b", TagCommand.Last.Tag);
			Assert.Equal (new string [] { "plain" }, TagCommand.Arguments);
		}
	}
}
