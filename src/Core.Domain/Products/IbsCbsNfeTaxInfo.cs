/*
 * NF-e detail for an IBS/CBS classification: destination UF, operation type and optional subtype.
 */
namespace Core.Domain.Products;

public sealed record IbsCbsNfeTaxInfo
{
    public string UfDestino { get; init; } = string.Empty;
    public string Tipo { get; init; } = string.Empty;
    public int? IdSubTipo { get; init; }
}
