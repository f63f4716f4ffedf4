/*
 * IBS/CBS classification for a product: origin UF, CST and class code, state, municipal and CBS
 * rates with their reductions, and further rate fields. All rates are nullable, so an absent rate
 * stays distinct from zero.
 */
namespace Core.Domain.Products;

public sealed record IbsCbsTaxInfo
{
    public string UfOrigem { get; init; } = string.Empty;
    public string CstIbsCbs { get; init; } = string.Empty;
    public string Classtrib { get; init; } = string.Empty;
    public decimal? AliqIbsEstadual { get; init; }
    public decimal? ReducaoIbsEstadual { get; init; }
    public decimal? AliqIbsMunicipal { get; init; }
    public decimal? ReducaoIbsMunicipal { get; init; }
    public decimal? AliqCbs { get; init; }
    public decimal? ReducaoCbs { get; init; }
    public string Cstreg { get; init; } = string.Empty;
    public string Cclasstribreg { get; init; } = string.Empty;
    public decimal? Paliqefetregibsuf { get; init; }
    public decimal? Paliqefetregibsmun { get; init; }
    public decimal? Paliqefetregcbs { get; init; }
    /// <summary>
    /// Nfe and Nfce use set rather than init, so they can be assigned after the record is built.
    /// </summary>
    public IbsCbsNfeTaxInfo? Nfe { get; set; }
    public IbsCbsNfceTaxInfo? Nfce { get; set; }
    public string Description { get; init; } = string.Empty;
}
