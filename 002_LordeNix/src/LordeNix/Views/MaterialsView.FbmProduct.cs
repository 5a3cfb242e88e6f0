/*
 * Defines an immutable product record nested in the view, set once through its five-argument
 * constructor and unpacked by a Deconstruct whose parameters follow the same order.
 */
namespace LordeNix.Views
{
    public partial class MaterialsView : BaseView
    {
        // ── Product row parsed from a vendor price list / product page ──
        private sealed partial record FbmProduct
        {
            public string Sku { get; init; }
            public string Mfg { get; init; }
            public string Name { get; init; }
            public decimal Price { get; init; }
            public string Url { get; init; }

            public FbmProduct(string sku, string mfg, string name, decimal price, string url)
            {
                Sku = sku; Mfg = mfg; Name = name; Price = price; Url = url;
            }

            /// <summary>
            /// Matching the constructor order lets callers write var (sku, mfg, name, price, url) =
            /// product; reordering either side silently swaps same-typed string values.
            /// </summary>
            public void Deconstruct(out string Sku, out string Mfg, out string Name, out decimal Price, out string Url)
            {
                Sku = this.Sku;
                Mfg = this.Mfg;
                Name = this.Name;
                Price = this.Price;
                Url = this.Url;
            }
        }
    }
}
