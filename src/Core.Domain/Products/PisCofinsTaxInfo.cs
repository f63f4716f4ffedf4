/*
 * PIS and COFINS classification with separate CSTs and rates for entry and exit, plus
 * revenue-nature codes and codes for Suframa sales, returns and purchases from individuals.
 */
namespace Core.Domain.Products;

public sealed record PisCofinsTaxInfo
{
    public string CstEntradaPis { get; init; } = string.Empty;
    /// <summary>
    /// BuildPisCofinsDescription uses only CstSaidaPis for the shared "PIS/COFINS CST" label, so
    /// CstSaidaCofins never appears in that text.
    /// </summary>
    public string CstSaidaPis { get; init; } = string.Empty;
    public decimal AliquotaEntradaPis { get; init; }
    /// <summary>
    /// Zero outgoing rates are left out of the built description.
    /// </summary>
    public decimal AliquotaSaidaPis { get; init; }
    public string CstEntradaCofins { get; init; } = string.Empty;
    public string CstSaidaCofins { get; init; } = string.Empty;
    public decimal AliquotaEntradaCofins { get; init; }
    public decimal AliquotaSaidaCofins { get; init; }
    public string NaturezaReceita { get; init; } = string.Empty;
    public string CstVendaSuframa { get; init; } = string.Empty;
    public string NaturezaReceitaSuframa { get; init; } = string.Empty;
    public string CstDevolucaoFornecedor { get; init; } = string.Empty;
    public string CstDevolucaoCliente { get; init; } = string.Empty;
    public string NaturezaReceitaDevolucao { get; init; } = string.Empty;
    public string CstCompraPessoaFisica { get; init; } = string.Empty;
    public decimal? AliquotaCreditoPessoaFisicaPis { get; init; }
    public decimal? AliquotaCreditoPessoaFisicaCofins { get; init; }
    public string TipoCreditoPessoaJuridica { get; init; } = string.Empty;
    public string TipoCreditoPessoaFisica { get; init; } = string.Empty;
    public string TipoCreditoDevolucao { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
}
