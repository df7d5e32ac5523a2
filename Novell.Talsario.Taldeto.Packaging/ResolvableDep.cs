/*
 * A serializable dependency specification: name, epoch, version, release, architecture, a
 * comparison operator and a target type. It converts versions to and from the
 * "epoch:version-release" text form, and operators to and from their symbols. Unknown operators
 * map to Any, which is written as "any".
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Taldeto.Packaging.Public;

namespace Novell.Talsario.Taldeto.Packaging
{
	[Serializable]
	public class ResolvableDep
	{
		string name;
		int epoch;
		string version;
		string release;
		Arch arch;
		ResolvableOperation op;
		ResolvableType target;
			
		public ResolvableDep ()
		{ 
		}
		
		public string Name {
			get { return name; }
			set { name = value; }
		}
		
		public int Epoch {
			get { return epoch; }
			set { epoch = value; }
		}
		
		public string Version {
			get { return version; }
			set { version = value; }
		}
		
		public string Release {
			get { return release; }
			set { release = value; }
		}
		
		public Arch Arch {
			get { return arch; }
			set { arch = value; }
		}
		
		public ResolvableOperation Operation {
			get { return op; }
			set { op = value; }
		}
		
		public ResolvableType Target {
			get { return target; }
			set { target = value; }
		}

		public override string ToString ()
		{
			// For example, ">= foo 1:2.0-3".
			return String.Format ("{0} {1} {2}", OperationToString (Operation), Name, VersionToString ());
		}
	
		public string VersionToString ()
		{
			StringBuilder sb = new StringBuilder ();

			// epoch
			if (epoch > 0)
				sb.Append (epoch+":");
		
			// version
			sb.Append (version);
			
			// release
			if (release != null)
				sb.Append ("-"+release);
				
			return sb.ToString();
		}

		/// <summary>
		/// A null or empty string returns a dependency with default fields and a null Version.
		/// "2:1.4-5.1" gives Epoch 2, Version "1.4" and Release "5.1". "abc:1.0" has no numeric
		/// epoch, so Version becomes "abc:1.0". A string starting with "-" fails to match and
		/// throws ZenException.
		/// </summary>
		public static ResolvableDep VersionFromString (string version)
		{
			ResolvableDep dep = new ResolvableDep ();
			if (version == null || version == String.Empty)
				return dep;
			
			Regex re = new Regex ("^(?<ep>\\d+:|)(?<ver>[^-]+)(-|)(?<rel>.*)");
			Match m = re.Match (version);
			
			if (! m.Success)
				throw new ZenException ("Unable to parse version '{0}'", version);
			
			dep.Epoch = 0;
      
			GroupCollection gc = m.Groups;
			if (gc["ep"].Value != "") {
				string ep = gc["ep"].Value;
				ep = ep.Replace (":", "");
				// A digit run too large for int makes Convert.ToInt32 throw OverflowException.
				dep.Epoch = Convert.ToInt32 (ep);
			}
			dep.Version = gc["ver"].Value;
			// An empty release becomes null, so VersionToString adds no dash for it.
			dep.Release = (gc["rel"].Value == "") ? null : gc["rel"].Value;

			return dep;
		}
		
		
		public static string OperationToString (ResolvableOperation op)
		{
			switch (op) {
			case ResolvableOperation.LessThan:
				return "<";
				
			case ResolvableOperation.LessThanEquals:
				return "<=";

			case ResolvableOperation.Equals:
				return "=";

			case ResolvableOperation.NotEquals:
				return "!=";

			case ResolvableOperation.GreaterThan:
				return ">";

			case ResolvableOperation.GreaterThanEquals:
				return ">=";
				
			default:
				// Covers Any as well as any value not listed above.
				return "any";
			}
		}	
		
		/// <summary>
		/// Accepts both the mnemonic and the symbol forms, matched case-sensitively. Null or any
		/// other text yields Any.
		/// </summary>
		public static ResolvableOperation OperationFromString (string op)
		{
			switch (op) {
			/* Long form */
			case "lt":
				return ResolvableOperation.LessThan;
			case "lte":
				return ResolvableOperation.LessThanEquals;
			case "eq":
				return ResolvableOperation.Equals;
			case "ne":
				return ResolvableOperation.NotEquals;
			case "gt":
				return ResolvableOperation.GreaterThan;
			case "gte":
				return ResolvableOperation.GreaterThanEquals;
			/* Short form */
			case "<":
				return ResolvableOperation.LessThan;
			case "<=":
				return ResolvableOperation.LessThanEquals;
			case "=":
				return ResolvableOperation.Equals;
			case "!=":
				return ResolvableOperation.NotEquals;
			case ">":
				return ResolvableOperation.GreaterThan;
			case ">=":
				return ResolvableOperation.GreaterThanEquals;

			default:
				return ResolvableOperation.Any;
			}
		}
	}
}
