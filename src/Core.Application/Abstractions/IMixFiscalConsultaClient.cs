/*
 * Looks a product up at MixFiscal, returning null, which callers report as not found.
 */
using Core.Domain.Products;
using Core.Domain.Settings;

namespace Core.Application.Abstractions;

public interface IMixFiscalConsultaClient
{
    Task<ProductCandidate?> LookupProductAsync(MixFiscalSettings settings, ProductLookupRequest request, CancellationToken cancellationToken);
}
