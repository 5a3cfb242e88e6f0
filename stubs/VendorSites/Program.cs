// Vendor websites stand-in for RenvaLin Manager's material price lookup: myFBM and Gator Gypsum as two small
// web servers on 127.0.0.1, built from the product list in products.csv.
//   VendorSites <myfbm-port> <gatorgypsum-port>
// Each site serves
//   /search?q=<words>  a results page listing /p/<slug> links to the products whose SKU or name hold every word
//   /p/<slug>          the product page with its bulk unit price ("$452.00 / MSF"), or an each price when the
//                      product has no bulk unit
// myFBM shows prices to everyone. Gator Gypsum shows its catalogue but sends product pages to /login (a sign-in
// form), the answer the program reports as "login needed".
// The program reads the sites from EVTAVAN_MYFBM_URL / EVTAVAN_GATORGYPSUM_URL (e.g. http://127.0.0.1:5080).
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace VendorSites;

public sealed record Product(string Sites, string Sku, string Name, decimal Price, string Uom);

public static class Program
{
    public static async Task Main(string[] args)
    {
        int fbmPort   = args.Length > 0 ? int.Parse(args[0]) : 5080;
        int gatorPort = args.Length > 1 ? int.Parse(args[1]) : fbmPort + 1;
        var products  = LoadProducts(Path.Combine(AppContext.BaseDirectory, "products.csv"));

        var fbm   = new Site("myFBM", products.Where(p => p.Sites.Contains("myfbm")).ToList(), loginRequired: false, slugPrefix: "base_");
        var gator = new Site("Gator Gypsum", products.Where(p => p.Sites.Contains("gator")).ToList(), loginRequired: true, slugPrefix: "");
        Console.WriteLine($"myFBM on http://127.0.0.1:{fbmPort}, Gator Gypsum on http://127.0.0.1:{gatorPort} ({products.Count} products)");
        await Task.WhenAll(fbm.RunAsync(fbmPort), gator.RunAsync(gatorPort));
    }

    // Sites,Sku,Name,Price,Uom — Sites is "myfbm", "gator" or "myfbm gator"; Uom empty = priced each.
    static List<Product> LoadProducts(string path) =>
        File.ReadLines(path).Skip(1)
            .Where(l => l.Trim().Length > 0)
            .Select(l => l.Split(','))
            .Select(c => new Product(c[0].Trim(), c[1].Trim(), c[2].Trim(),
                                     decimal.Parse(c[3], CultureInfo.InvariantCulture), c[4].Trim()))
            .ToList();
}

// One vendor site; product URLs are /p/<slugPrefix><SKU> (myFBM's are "base_<SKU>").
public sealed class Site(string name, List<Product> products, bool loginRequired, string slugPrefix)
{
    public async Task RunAsync(int port)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        while (true)
        {
            var ctx = await listener.GetContextAsync();
            try { Answer(ctx); }
            catch (Exception ex) { Console.Error.WriteLine($"{name}: {ex.Message}"); }
            finally { ctx.Response.Close(); }
        }
    }

    void Answer(HttpListenerContext ctx)
    {
        string path = ctx.Request.Url!.AbsolutePath;
        Console.WriteLine($"{name}: {ctx.Request.HttpMethod} {ctx.Request.Url.PathAndQuery}");
        if (path == "/search")
            Send(ctx, 200, SearchPage(ctx.Request.QueryString["q"] ?? ""));
        else if (path.StartsWith("/p/") && loginRequired)
        {
            ctx.Response.StatusCode = 302;
            ctx.Response.RedirectLocation = "/login?returnUrl=" + Uri.EscapeDataString(path);
        }
        else if (path.StartsWith("/p/") && products.FirstOrDefault(p => (slugPrefix + p.Sku).Equals(path[3..], StringComparison.OrdinalIgnoreCase)) is { } product)
            Send(ctx, 200, ProductPage(product));
        else if (path == "/login")
            Send(ctx, 200, LoginPage());
        else
            Send(ctx, 404, Page("Not found", "<p>The page you asked for does not exist.</p>"));
    }

    // A product matches when every query word is in its name, or (separators ignored) in its SKU.
    public static IEnumerable<Product> Search(IEnumerable<Product> products, string query)
    {
        var words = Regex.Split(query.ToLowerInvariant(), @"\s+").Where(w => w.Length > 0).ToList();
        if (words.Count == 0) return [];
        static string Squash(string s) => Regex.Replace(s.ToLowerInvariant(), @"[-_.\s/]", "");
        return products.Where(p => words.All(w =>
            p.Name.Contains(w, StringComparison.OrdinalIgnoreCase) ||
            (Squash(w).Length > 0 && Squash(p.Sku).Contains(Squash(w)))));
    }

    string SearchPage(string query)
    {
        var hits = Search(products, query).ToList();
        var sb = new StringBuilder($"<p class=\"count\">{hits.Count} results for &quot;{WebUtility.HtmlEncode(query)}&quot;</p>\n<ul class=\"results\">\n");
        foreach (var p in hits)
            sb.Append($"  <li class=\"product\"><a href=\"/p/{slugPrefix}{p.Sku}\">{WebUtility.HtmlEncode(p.Name)}</a> <span class=\"sku\">{p.Sku}</span></li>\n");
        sb.Append("</ul>");
        return Page("Search", sb.ToString());
    }

    string ProductPage(Product p)
    {
        string price = p.Uom.Length > 0
            ? $"<span class=\"price\">${p.Price.ToString("N2", CultureInfo.InvariantCulture)} / {p.Uom}</span>"
            : $"<span class=\"price\">${p.Price.ToString("N2", CultureInfo.InvariantCulture)} each</span>";
        return Page(p.Name, $"<h1>{WebUtility.HtmlEncode(p.Name)}</h1>\n<div class=\"sku\">Item # {p.Sku}</div>\n" +
                            $"<div class=\"price-tier\"><span class=\"label\">Bulk price</span> {price}</div>");
    }

    string LoginPage() =>
        Page("Sign in", "<h1>Sign in</h1>\n<form id=\"loginForm\" method=\"post\" action=\"/login\">\n" +
                        "  <label>Email <input name=\"email\"></label>\n  <label>Password <input name=\"password\" type=\"password\"></label>\n" +
                        "  <button>Sign in</button>\n</form>\n<p>Log in to see your account pricing.</p>");

    string Page(string title, string body) =>
        $"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)} | {name}</title></head>\n<body>\n{body}\n</body></html>\n";

    static void Send(HttpListenerContext ctx, int status, string html)
    {
        var bytes = Encoding.UTF8.GetBytes(html);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "text/html; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
    }
}
