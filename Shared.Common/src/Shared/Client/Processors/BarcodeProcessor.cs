using Shared.Common.Entities;
using Shared.Common.Interfaces;

namespace Shared.Client.Processors;

/// <summary>
/// Reads scanned codes for a screen and the allocation dialogs it opens. The screen initialises it
/// once before use.
/// </summary>
public class BarcodeProcessor(IProductService productService)
{
    private const char GroupSeparator = '\u001d';
    private Dictionary<string, Product> _productsByGtin = [];

    /// <summary>
    /// Loads the products by their GTIN and their packagings' GTINs, so a scanned item label names
    /// its product.
    /// </summary>
    public async Task InitializeAsync()
    {
        var products = await productService.GetAllAsync(null, null, ["ProductPackagings"]);
        _productsByGtin = products
            .SelectMany(p => p.ProductPackagings.Select(pp => (pp.GTIN, Product: p)).Prepend((p.GTIN, Product: p)))
            .Where(x => !string.IsNullOrWhiteSpace(x.GTIN))
            .DistinctBy(x => x.GTIN)
            .ToDictionary(x => x.GTIN, x => x.Product);
    }

    /// <summary>
    /// Splits a GS1 code, written "(00)…(01)…(10)…" or raw with a group separator after the lot, into
    /// the handling unit (SSCC, AI 00), the product (GTIN, AI 01 or 02) and the lot code (AI 10). A
    /// code that is not GS1 is kept whole in Code: a pallet identifier or a lot code as printed.
    /// </summary>
    public BarcodeReading Read(string text)
    {
        var code = text.Trim();
        var raw = code.Replace(")(", ")").Replace("(", "").Replace(")", "");
        string? sscc = null, gtin = null, lot = null;
        var i = 0;
        while (i + 2 <= raw.Length)
        {
            var ai = raw.Substring(i, 2);
            if (ai == "00" && i + 20 <= raw.Length)
            {
                sscc = raw.Substring(i + 2, 18);
                i += 20;
            }
            else if (ai is "01" or "02" && i + 16 <= raw.Length)
            {
                gtin = raw.Substring(i + 2, 14);
                i += 16;
            }
            else if (ai == "10" && (gtin != null || sscc != null || code.StartsWith('(')))
            {
                var end = raw.IndexOf(GroupSeparator, i + 2);
                lot = end < 0 ? raw[(i + 2)..] : raw[(i + 2)..end];
                i = end < 0 ? raw.Length : end + 1;
            }
            else
            {
                // Not GS1 from here on: the code is read as it was printed.
                return new BarcodeReading(code, null, null, null);
            }
        }
        var product = gtin == null ? null : _productsByGtin.GetValueOrDefault(gtin) ?? _productsByGtin.GetValueOrDefault(gtin[1..]);
        return new BarcodeReading(code, sscc, product, lot);
    }
}

/// <summary>What a scanned code names; Code is the whole scan.</summary>
public record BarcodeReading(string Code, string? Sscc, Product? Product, string? LotCode)
{
    public bool Matches(HandlingUnit? handlingUnit) =>
        handlingUnit != null && (handlingUnit.HandlingUnitIdentifier == Sscc || handlingUnit.HandlingUnitIdentifier == Code);

    public bool Matches(Lot? lot) => lot != null && (lot.Code == LotCode || lot.Code == Code);
}
