/*
 * Remote front end for PreferenceManager: lists every preference as a PreferenceInfo, and reads or
 * writes single values by name.
 */
using System;
using System.Collections;

namespace Novell.Talsario.Taldeto {
	[RemoteServer(Location="IPreferenceManager", Mode=System.Runtime.Remoting.WellKnownObjectMode.Singleton)]
	public class RemotePreferenceManager : MarshalByRefObject, Public.IPreferenceManager {
                public RemotePreferenceManager ()
                {
                }
	
		[Privilege("view")]
		public Public.PreferenceInfo[] List ()
                {
			ArrayList list = new ArrayList ();

			// Each Preference converts itself through ToPreferenceInfo, in the order
			// PreferenceManager.Preferences yields them.
			foreach (Preference p in PreferenceManager.Preferences) {
				list.Add (p.ToPreferenceInfo ());
			}

			return (Public.PreferenceInfo[]) list.ToArray (typeof(Public.PreferenceInfo));
		}

		[Privilege("view")]
		public object GetValue (string name)
                {
			return PreferenceManager.GetValue (name);
		}


		public void SetValue (string name, object value)
                {
			// The name and value are passed on unchanged.
			PreferenceManager.SetValue (name, value);
		}
	}
}
