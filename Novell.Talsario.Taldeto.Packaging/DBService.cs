/*
 * Defines a four-kind dependency enum with fixed integer codes and a struct holding one file's
 * name, checksum, size and time.
 */
using System;
using Mono.Unix.Native;

using Novell.Talsario.Taldeto;
using Novell.Talsario.Taldeto.Packaging.Public;

namespace Novell.Talsario.Taldeto.Packaging
{
	public enum SqlDep
	{
		Require		= 0,
		Provide		= 1,
		Conflict	= 2,
		Obsolete	= 3
	}

	public struct PackageFile
	{
		public DateTime ModificationTime;

		public string Name;

		public string Md5Sum;

		public int Size;
	}
}
