/*
 * Implements the catalogs command (alias ca), which prints a three-column table with one row per
 * catalog returned by Catalogs.GetCatalogs. The columns are a Yes marker when the catalog is
 * subscribed, the catalog's display name and its service's name. Execute does all the work in one
 * pass and reads no arguments.
 */
using System;

using Novell.Talsario.Taldeto.Packaging.Public;
using Novell.Talsario.Taldeto.Public;
using Novell.Talsario.Utility;

using Mono.Unix;

namespace Novell.Talsario.Rug {
  internal class CatalogListCommand : Command {
    public CatalogListCommand ()
    {
    }

    public override string Name {
      get { return "catalogs"; }
    }

    public override string[] Aliases {
      get { return new string[] { "ca" }; }
    }

    public override string Description {
      get { return GetString ("List the available catalogs"); }
    }

    public override string Category {
      get { return GetString ("Bundle management"); }
    }

    public override void Execute ()
    {
      Formatter f = new Formatter (new string[] {
        GetString ("Sub'd?"),
        GetString ("Name"),
        GetString ("Service")
      });

      foreach (CatalogInfo catalog in Catalogs.GetCatalogs ()) {
        // Stays null for catalogs without a service, so that row carries null in its service
        // column.
        string serviceName = null;
        if (catalog.Service != null) {
          // Read through object: Mono crashes calling a proxy taken straight from a struct field.
          serviceName = ((IService) (object) catalog.Service).Name;
        }
        // Unsubscribed catalogs get an empty string rather than No, so only subscribed rows show a
        // marker.
        f.AddRow (new string[] {
          catalog.IsSubscribed ? GetString ("Yes") : "",
          Catalogs.GetCatalogName (catalog),
          serviceName
        });
      }

      if (f.Count > 0)
        Console.WriteLine (f);
      else
        Console.WriteLine (GetString ("--- No catalogs available ---"));
    }
  }
}
