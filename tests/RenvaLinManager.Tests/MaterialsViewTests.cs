using System.Reflection;
using LordeNix.Views;
using Xunit;

namespace RenvaLinManager.Tests;

public class MaterialsViewTests
{
    // ── Matching and unit-conversion rules (private statics of MaterialsView) ──

    static object? Rule(string name, params object?[] args) =>
        typeof(MaterialsView).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    [Theory]
    [InlineData("XSFNP18084-16", "sfnp18084")]     // stock-length suffix and x/s size prefix dropped
    [InlineData("XSFNP18084-17", "sfnp1808417")]   // 17 is no stock length: kept
    [InlineData("CB-12.5 ab", "cb125ab")]          // separators dropped
    public void NormalizeCode_DropsPrefixSeparatorsAndStockLength(string code, string expected) =>
        Assert.Equal(expected, Rule("NormalizeCode", code));

    [Theory]
    [InlineData("S6060 AR", "S6060")]
    [InlineData("GWB58 Type X", "GWB58")]
    [InlineData("SH12 G75", "SH12")]
    [InlineData("S6060-AR", "S6060-AR")]           // a variant word needs a space before it
    public void StripVariantSuffix_DropsTrailingVariantWord(string code, string expected) =>
        Assert.Equal(expected, Rule("StripVariantSuffix", code));

    [Theory]
    [InlineData("<span class=\"price\">$452.00 / MSF</span>", "452.00")]
    [InlineData("Bulk: $1,234.50/MLF", "1234.50")]
    [InlineData("615.5 MCF", "615.5")]
    [InlineData("<div data-uom=\"MBF\" data-price=\"780.25\"></div>", "780.25")]
    [InlineData("<script type=\"application/ld+json\">{\"offers\":{\"price\":\"98.10\",\"unitCode\":\"MSF\"}}</script>", "98.10")]
    [InlineData("<span class=\"price\">$18.75 each</span>", null)]
    public void ExtractBulkUnitPrice_ReadsPerThousandPrices(string html, string? expected) =>
        Assert.Equal(expected is null ? null : decimal.Parse(expected), Rule("ExtractBulkUnitPrice", html));

    [Theory]
    [InlineData("/ 1000", "SF", "452.0000", "$0.4520/EA × 1,000 = $452.00 /1000")]
    [InlineData("/ 100",  "LF", "45.2000",  "$0.4520/EA × 100 = $45.20 /100")]
    [InlineData("",       "LF", "0.452",    "$0.4520 /LF")]
    [InlineData("",       "",   "0.452",    "$0.4520 /EA")]
    public void ConvertVendorPriceToSystem_ScalesEachPriceToRowUnit(string per, string uom, string price, string label)
    {
        var (p, l) = ((decimal, string))Rule("ConvertVendorPriceToSystem", 0.452m,
            new MaterialsView.MatRow { PricePer = per, UomStr = uom })!;
        Assert.Equal(decimal.Parse(price), p);
        Assert.Equal(label, l);
    }

    [Theory]
    [InlineData("XSFNP18084-16", "", "XSFNP18084", "SKU match")]
    [InlineData("USG-5000", "", "GYP58X", "MFG# match")]
    [InlineData("S362 20", "", "S362-20GA", "Partial code")]
    [InlineData("ZZ1", "Joint Compound All Purpose", "JC-45", "Name match")]
    [InlineData("QQ99", "Acoustic ceiling tile", null, "")]
    public void FindBestFbmMatch_ScoresCodeThenName(string code, string desc, string? sku, string matchType)
    {
        var type = typeof(MaterialsView).GetNestedType("FbmProduct", BindingFlags.NonPublic)!;
        var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type))!;
        foreach (var (s, m, n) in new[] { ("XSFNP18084", "", "5/8 Type X board 4x8"), ("GYP58X", "USG5000", "5/8 gypsum"),
                                          ("S362-20GA", "", "Steel stud"), ("JC-45", "", "Joint compound all purpose 4.5 gal") })
            list.Add(Activator.CreateInstance(type, s, m, n, 10m, ""));
        var result = Rule("FindBestFbmMatch", code, desc, list)!;
        var best = result.GetType().GetField("Item1")!.GetValue(result);
        Assert.Equal(sku, best is null ? null : (string)type.GetProperty("Sku")!.GetValue(best)!);
        Assert.Equal(matchType, result.GetType().GetField("Item2")!.GetValue(result));
    }
}
