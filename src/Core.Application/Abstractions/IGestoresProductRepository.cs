/*
 * Contract for Gestores product data, where each method takes the GestoresSettings to connect
 * with, so the database and branches are chosen per call. RegisterProductAsync returns success,
 * actions and warnings, and GetByBarcodeAsync can read the product back afterwards.
 */
using Core.Domain.Products;
using Core.Domain.Settings;

namespace Core.Application.Abstractions;

public interface IGestoresProductRepository
{
    Task<GestoresStatus> ValidateAsync(GestoresSettings settings, CancellationToken cancellationToken);

    Task<IReadOnlyList<ProductBranch>> ListBranchesAsync(GestoresSettings settings, CancellationToken cancellationToken);

    Task<IReadOnlyList<ProductBrand>> ListBrandsAsync(GestoresSettings settings, CancellationToken cancellationToken);

    Task<ProductRegistrationResult> RegisterProductAsync(
        GestoresSettings settings,
        ProductRegistrationOptions options,
        CancellationToken cancellationToken);

    Task<ProductGestoresInfo> GetByBarcodeAsync(string barcode, GestoresSettings settings, CancellationToken cancellationToken);
}
