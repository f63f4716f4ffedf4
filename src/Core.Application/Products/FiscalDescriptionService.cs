using System.Globalization;
using Core.Domain.Products;

namespace Core.Application.Products;

/// <summary>
/// Builds the short ICMS and PIS/COFINS descriptions shown for a looked-up product.
/// </summary>
public sealed class FiscalDescriptionService
{
    /// <summary>
    /// "ICMS CST 060 - ICMS 18% - FCP 2% - CBenef SP123", with zero rates and a blank benefit left
    /// out, cut at 100 characters. Without a CST or CSOSN the fallback is returned.
    /// </summary>
    public string BuildIcmsDescription(IcmsTaxInfo icms, string cbenef, string fallback)
    {
        var cst = TaxCode(icms.CstSaida, 3);
        var csosn = TaxCode(icms.Csosn, 3);
        if (cst.Length == 0 && csosn.Length == 0)
        {
            return fallback;
        }

        var parts = new List<string> { cst.Length > 0 ? "ICMS CST " + cst : "ICMS CSOSN " + csosn };
        AddPercent(parts, "ICMS ", icms.AliquotaSaida);
        AddPercent(parts, "FCP ", icms.Fecp);
        if (!string.IsNullOrWhiteSpace(cbenef))
        {
            parts.Add("CBenef " + cbenef.Trim().ToUpperInvariant());
        }

        return Cut(string.Join(" - ", parts), 100);
    }

    /// <summary>
    /// "PIS/COFINS CST 01 - PIS 1.65% - COFINS 7.6% - Nat 123" from the parts that are given, cut
    /// at 80 characters; an empty string when none is.
    /// </summary>
    public string BuildPisCofinsDescription(PisCofinsTaxInfo pisCofins)
    {
        var parts = new List<string>();
        var cst = TaxCode(pisCofins.CstSaidaPis, 2);
        if (cst.Length > 0)
        {
            parts.Add("PIS/COFINS CST " + cst);
        }

        AddPercent(parts, "PIS ", pisCofins.AliquotaSaidaPis);
        AddPercent(parts, "COFINS ", pisCofins.AliquotaSaidaCofins);
        if (!string.IsNullOrWhiteSpace(pisCofins.NaturezaReceita))
        {
            parts.Add("Nat " + pisCofins.NaturezaReceita.Trim());
        }

        return Cut(string.Join(" - ", parts), 80);
    }

    private static void AddPercent(List<string> parts, string prefix, decimal value)
    {
        if (value != 0)
        {
            parts.Add(prefix + value.ToString("0.####", CultureInfo.InvariantCulture) + "%");
        }
    }

    private static string TaxCode(string value, int size)
    {
        var digits = new string(value.Where(char.IsDigit).ToArray());
        return digits.Length == 0 ? string.Empty : digits.PadLeft(size, '0');
    }

    private static string Cut(string value, int length)
    {
        return value.Length <= length ? value : value[..length];
    }
}
