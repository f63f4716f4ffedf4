/*
 * Lookup input for MixFiscal; the example program fills Query, UfSaida and CnpjEmpresa and leaves
 * Saida empty.
 */
namespace Core.Domain.Products;

public sealed record ProductLookupRequest
{
    public string Query { get; init; } = string.Empty;
    public string UfSaida { get; init; } = string.Empty;
    public string Saida { get; init; } = string.Empty;
    public string CnpjEmpresa { get; init; } = string.Empty;
}
