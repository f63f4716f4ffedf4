/*
 * ICMS classification for a product on a route from origin to destination UF: CFOP, operation
 * type, CST or CSOSN, outgoing and substitution rates, FCP, MVA and incoming values, with
 * Description holding a ready-made text.
 */
namespace Core.Domain.Products;

public sealed record IcmsTaxInfo
{
    public string UfOrigem { get; init; } = string.Empty;
    public string UfDestino { get; init; } = string.Empty;
    public string Cfop { get; init; } = string.Empty;
    public string Tipo { get; init; } = string.Empty;
    public int? IdSubTipo { get; init; }
    /// <summary>
    /// BuildIcmsDescription prefers CstSaida over Csosn and returns its fallback when neither
    /// contains a digit.
    /// </summary>
    public string CstSaida { get; init; } = string.Empty;
    public string Csosn { get; init; } = string.Empty;
    /// <summary>
    /// Non-nullable rates default to 0, and BuildIcmsDescription leaves zero rates out, so a
    /// missing rate and a 0% rate print alike.
    /// </summary>
    public decimal AliquotaSaida { get; init; }
    public decimal ReducaoSaida { get; init; }
    public decimal AliquotaSt { get; init; }
    public decimal ReducaoSt { get; init; }
    public decimal Fecp { get; init; }
    public decimal FecpSt { get; init; }
    public string Modbc { get; init; } = string.Empty;
    /// <summary>
    /// These nullable rates keep an absent value distinct from zero.
    /// </summary>
    public decimal? AliquotaIcmsDiferido { get; init; }
    public decimal? AliquotaIcmsMonofasico { get; init; }
    public string CcredPresumido { get; init; } = string.Empty;
    public decimal? PercentualCredPresumido { get; init; }
    public string CalcularIcmsDesonerado { get; init; } = string.Empty;
    public string CstEntrada { get; init; } = string.Empty;
    public decimal AliquotaEntrada { get; init; }
    public decimal ReducaoEntrada { get; init; }
    public string TipoMva { get; init; } = string.Empty;
    public decimal Mva { get; init; }
    public string MvaDataInicio { get; init; } = string.Empty;
    public string MvaDataFim { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
}
