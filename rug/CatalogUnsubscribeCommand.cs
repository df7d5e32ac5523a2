/*
 * Mirrors the subscribe command for unsubscribe (alias unsub). Execute gets the bundle manager
 * through remoting and calls SubscribeCatalog with false, for every catalog when all is set or
 * otherwise for each name in RemainingArguments. Option attributes tie all and strict to -a/--all
 * and -s/--strict.
 */
using System;

using Novell.Talsario.Taldeto.Packaging.Public;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Utility;

namespace Novell.Talsario.Rug {
  internal class CatalogUnsubscribeCommand : PackageCommand {
    [Option ("Fail if attempting to unsubscribe from a non-subscribed catalog",
             's', "strict")]
    public bool strict;

    [Option ("Unsubscribe from all catalogs", 'a', "all")]
    public bool all;
    
    public CatalogUnsubscribeCommand () : base ()
    {
    }
    
    public override string Name {
      get { return "unsubscribe"; }
    }

    public override string[] Aliases {
      get { return new string[] { "unsub" }; }
    }

    public override string Description {
      get { return GetString ("Unsubscribe to catalogs"); }
    }

    public override string Category {
      get { return GetString ("Bundle management"); }
    }

    public override void Execute ()
    {
      IBundleManager b = (IBundleManager)
        Activate ("IBundleManager", typeof (IBundleManager));
      // With all set, names are ignored and each catalog, subscribed or not, is passed through
      // without any message.
      if (all) {
       	foreach (CatalogInfo catalog in Catalogs.GetCatalogs ())
          b.SubscribeCatalog (catalog, false);
      } else {
      	foreach (string name in RemainingArguments) {
      	  CatalogInfo catalog = Catalogs.FindCatalog (name);
          // Under --strict, a name that is not subscribed calls Error, which exits the process
          // before any later name is handled.
          if (! catalog.IsSubscribed && strict)
            Error (Command.GetString ("Already unsubscribed from catalog '{0}'"), name);

          b.SubscribeCatalog (catalog, false);
          Console.WriteLine (Command.GetString ("Unsubscribed from '{0}'"), name);
        }
      }
    }
  }
}
