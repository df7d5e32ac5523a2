/*
 * Implements the subscribe command (alias sub). Execute gets the bundle manager through remoting
 * and subscribes every catalog when all is set, or otherwise each catalog named in
 * RemainingArguments. The all and strict flags carry Option attributes for -a/--all and
 * -s/--strict.
 */
using System;

using Novell.Talsario.Taldeto.Packaging.Public;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Utility;

namespace Novell.Talsario.Rug {
  internal class CatalogSubscribeCommand : PackageCommand {
    [Option ("Fail if attempting to subscribe to an already-subscribed catalog",
             's', "strict")]
    public bool strict;

    [Option ("Subscribe to all catalogs", 'a', "all")]
    public bool all;

    public CatalogSubscribeCommand () : base ()
    {
    }

    public override string Name {
      get { return "subscribe"; }
    }

    public override string[] Aliases {
      get { return new string[] { "sub" }; }
    }

    public override string Description {
      get { return GetString ("Subscribe to catalogs"); }
    }

    public override string Category {
      get { return GetString ("Bundle management"); }
    }

    public override void Execute ()
    {
      IBundleManager b = (IBundleManager)
        Activate ("IBundleManager", typeof (IBundleManager));
      // With all set, named arguments are ignored and catalogs that are already subscribed are
      // subscribed again, with no check or output.
      if (all) {
       	foreach (CatalogInfo catalog in Catalogs.GetCatalogs ())
          b.SubscribeCatalog (catalog, true);
      } else {
      	foreach (string name in RemainingArguments) {
      	  CatalogInfo catalog = Catalogs.FindCatalog (name);
          // Error ends the process, so under --strict an already-subscribed name stops the loop
          // and later names are never handled.
          if (catalog.IsSubscribed && strict)
            Error (Command.GetString ("Already subscribed to catalog '{0}'"), name);

          b.SubscribeCatalog (catalog, true);
          Console.WriteLine (Command.GetString ("Subscribed to '{0}'"), name);
        }
      }
    }
  }
}
