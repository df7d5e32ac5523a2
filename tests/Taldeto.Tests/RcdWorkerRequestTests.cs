/*
 * Builds an ApplicationHost without running its constructor, setting only its path and vpath
 * fields by reflection. An RcdWorkerRequest is then created over it, and MapPath of /a/b.asmx must
 * come out as /srv/soap/a/b.asmx.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using Xunit;

namespace Taldeto.Tests
{
	public class RcdWorkerRequestTests
	{
		[Fact]
		public void OnlyTheLeadingApplicationPathIsMapped ()
		{
			Assembly daemon = typeof (Novell.Talsario.Taldeto.Daemon).Assembly;
			Type hostType = daemon.GetType ("Novell.Talsario.Taldeto.ApplicationHost");
			object host = FormatterServices.GetUninitializedObject (hostType);
			hostType.GetField ("path", BindingFlags.NonPublic | BindingFlags.Instance).SetValue (host, "/srv/soap");
			hostType.GetField ("vpath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue (host, "/");
			Type t = daemon.GetType ("Novell.Talsario.Taldeto.RcdWorkerRequest");
			object request = Activator.CreateInstance (t, null, host);
			Assert.Equal ("/srv/soap/a/b.asmx", t.GetMethod ("MapPath").Invoke (request, new object [] { "/a/b.asmx" }));
		}
	}
}
