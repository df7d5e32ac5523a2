/*
 * Records an application's physical and virtual paths and, on construction, publishes them with a
 * hosted-application marker as data on the current AppDomain, where other code in that domain can
 * read them by key.
 */
using System;

namespace Novell.Talsario.Taldeto {

        class ApplicationHost : MarshalByRefObject {
                string path;
                string vpath;

                public ApplicationHost (string path, string vpath) {
                        this.path = path;
                        this.vpath = vpath;

                        AppDomain.CurrentDomain.SetData (".appVPath", vpath);
                        AppDomain.CurrentDomain.SetData (".appPath", path);
                        AppDomain.CurrentDomain.SetData (".:!MonoAspNetHostedApp!:.", "yes");
                }

                public string Path {
                        get { return path; }
                }

                public string VPath {
                        get { return vpath; }
                }

                public override object InitializeLifetimeService ()
                {
                        // A null lease keeps this remoted object alive with no expiry.
                        return null;
                }
        }
}
