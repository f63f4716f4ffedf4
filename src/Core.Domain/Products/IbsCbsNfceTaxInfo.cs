/*
 * NFC-e detail for an IBS/CBS classification, holding only the document type.
 */
namespace Core.Domain.Products;

public sealed record IbsCbsNfceTaxInfo
{
    public string TipoDocumento { get; init; } = string.Empty;
}
