/*
 * A branch listed from Gestores; the example program matches Code against the operational branch
 * and sends Uf and Cnpj to MixFiscal.
 */
namespace Core.Domain.Products;

public sealed record ProductBranch
{
    public int Code { get; init; }
    public string Name { get; init; } = string.Empty;
    public string LegalName { get; init; } = string.Empty;
    public string Cnpj { get; init; } = string.Empty;
    public string City { get; init; } = string.Empty;
    public string Uf { get; init; } = string.Empty;
    public string TaxRegime { get; init; } = string.Empty;
}
