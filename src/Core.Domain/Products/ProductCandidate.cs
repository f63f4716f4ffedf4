/*
 * Product found at MixFiscal and passed on to registration: identification, NCM and CEST, sector
 * and category, unit, price, an image by URL or uploaded Base64, and the three tax
 * classifications. The tax parts default to empty records rather than null.
 */
namespace Core.Domain.Products;

public sealed record ProductCandidate
{
    public string Query { get; init; } = string.Empty;
    public string Barcode { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Ncm { get; init; } = string.Empty;
    public string NcmEx { get; init; } = string.Empty;
    public string Cest { get; init; } = string.Empty;
    public string Cbenef { get; init; } = string.Empty;
    public string Setor { get; init; } = string.Empty;
    public string Categoria { get; init; } = string.Empty;
    public string Unit { get; init; } = string.Empty;
    public string LegalBasis { get; init; } = string.Empty;
    public string ImageUrl { get; init; } = string.Empty;
    public string UploadedImageBase64 { get; init; } = string.Empty;
    public decimal Price { get; init; }
    public IcmsTaxInfo Icms { get; init; } = new();
    public PisCofinsTaxInfo PisCofins { get; init; } = new();
    public IbsCbsTaxInfo IbsCbs { get; init; } = new();
}
