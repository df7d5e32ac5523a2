/*
 * Translates strings through the C library's gettext, taking the locale from the Identity on the
 * current thread's principal.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

using Mono.Unix;

using Novell.Talsario.Taldeto;

namespace Novell.Talsario.Utility
{
	public class GettextCatalog
	{		
		[DllImport ("libc", CharSet=CharSet.Ansi)]
		static extern IntPtr setlocale (int category, IntPtr locale);
		[DllImport ("libc", CharSet=CharSet.Ansi)]
		static extern IntPtr dgettext (IntPtr ipackage, IntPtr istring);

		static string SetLocale (string localestr)
		{
			IntPtr locptr = Marshal.StringToHGlobalAuto (localestr);
			IntPtr ret = setlocale (6 /*LC.ALL*/, locptr);
			Marshal.FreeHGlobal (locptr);
			return Marshal.PtrToStringAnsi (ret);
		}

		public static string GetString (string package, string str)
		{
			string t = str;

			Principal p = Thread.CurrentPrincipal as Principal;
			string locale = "";
			if (p != null)
			{
				Identity i = p.Identity as Identity;
				if (i != null)
					locale = i.Locale;
			}
			
			// A null package passes a null pointer, which makes dgettext use the current text
			// domain.
			IntPtr pack = IntPtr.Zero;
			if (package != null)
				pack = Marshal.StringToHGlobalAuto (package);
			IntPtr idesired = Marshal.StringToHGlobalAuto (str);

			// setlocale changes the locale for the whole process, so setting the locale and
			// looking up the translation happen under one type-wide lock.
			lock (typeof(GettextCatalog))
			{
				SetLocale(locale);
				t = Marshal.PtrToStringAuto(dgettext (pack, idesired));
			}
				
			// The native copies are freed after the translated string has been copied into managed
			// memory.
			Marshal.FreeHGlobal (idesired);
			if (pack != IntPtr.Zero)
				Marshal.FreeHGlobal (pack);

			return t;			
		}

		public static string GetString(string str)
		{
			return GetString(null, str);
		}

		public static string GetPluralString(string singular, string plural, int n)
		{
			// Plural forms go through Mono.Unix.Catalog and do not apply the thread's locale.
			return Mono.Unix.Catalog.GetPluralString(singular, plural, n);
		}
	}
}
