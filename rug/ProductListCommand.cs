/*
 * Lists products or shows one product's details. Unlike the patch and pattern listings, the
 * listing fetches all products once and filters by catalog, installed state and uninstalled state
 * on the client side. The info command resolves its argument through FindProduct, which also
 * accepts catalog:name.
 */
using System;
using System.Collections;
using Novell.Talsario.Utility;
using Novell.Talsario.Taldeto.Public;


namespace Novell.Talsario.Rug {
	
	class ProductListCommand : PatchCommand {

		public ProductListCommand ()
		{
		}


		public override string Name {
			get {
				return "products";
			}
		}

		public override string[] Aliases {
			get {
				return new string[] { "pd" };
			}
		}

		public override string Description {
			get {
				return GetString ("Show the products in a given catalog");
			}
		}

		public override string Arguments {
			get {
				return "[catalog] [catalog] ...";
			}
		}

		public override string Category {
			get {
				return GetString ("Product management");
			}
		}

		[Option ("Show only installed products", 'i', "installed-only")]
		public bool installedOnly;

		[Option ("Show only uninstalled products", 'u', "uninstalled-only")]
		public bool uninstalledOnly;
	

		public override void Execute ()
		{
			// Do the query
			// Assemble the output
			ArrayList products = new ArrayList ();
			ArrayList catalogs = new ArrayList ();
			
			// Unknown catalog arguments are skipped. If none resolve, products from all catalogs
			// are listed.
			foreach (string s in RemainingArguments) {
				CatalogInfo catalog = Catalogs.FindCatalog (s, false);
				if (!catalog.Equals (CatalogInfo.Empty))
					catalogs.Add (catalog.Id);
			}
			products.AddRange (PackageManager.GetProducts ());

			foreach (Novell.Talsario.Taldeto.Packaging.Public.ResolvableInfo res in ((ArrayList) products.Clone ())) {
				// The catalog test runs first, so a product outside the requested catalogs is
				// removed whatever the installed-state flags say.
				if (catalogs.Count > 0 && !catalogs.Contains (res.CatalogId))
					products.Remove (res);
				else if (installedOnly && !res.IsInstalled)
					products.Remove (res);
				else if (uninstalledOnly && res.IsInstalled)
					products.Remove (res);
			}
			
			
			ShowProducts (products);
		}
	} //ProductListCommand


	class ProductInfoCommand : PatchCommand {

		public ProductInfoCommand ()
		{
		}


		public override string Name {
			get {
				return "product-info";
			}
		}

		public override string Description {
			get {
				return GetString ("Show detailed information for a product");
			}
		}

		public override string Arguments {
			get {
				return "<product>";
			}
		}
		
		public override string Category {
			get {
				return GetString ("Product management");
			}
		}
		
		public override void Execute ()
		{
			if (RemainingArguments.Length != 1) {
				CommandLineParser.PrintUsage (this);
				Exit (1);
			}

			// With a catalog prefix, the product must match both the name and the resolved catalog
			// name; otherwise the first product with that name is used.
			Novell.Talsario.Taldeto.Packaging.Public.ResolvableInfo pi = FindProduct (RemainingArguments[0]);
			if (pi == null) {
				Error ("No product with name '{0}' was found", RemainingArguments[0]);
			}

			Console.WriteLine ("Name: " + pi.Name);
			Console.WriteLine ("Version: " + pi.Version);
			Console.WriteLine ("Arch: " + pi.Arch);
			Console.WriteLine ("Category: " + pi.Category);
			Console.WriteLine ("Installed: " + 
				(pi.IsInstalled ? GetString ("Yes") : GetString ("No")));
			Console.WriteLine ("Summary: " + pi.Summary);
			Console.WriteLine ("Description: " + pi.Description);
		}
		
	}
} // Novell.Talsario.Rug
