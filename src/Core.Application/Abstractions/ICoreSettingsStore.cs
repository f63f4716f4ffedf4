/*
 * Reads and saves the CoreSettings record; SaveAsync returns a CoreSettings, and GetCoreAsync and
 * GetAsync both read one.
 */
using Core.Domain.Settings;

namespace Core.Application.Abstractions;

public interface ICoreSettingsStore
{
    Task<CoreSettings> GetCoreAsync(CancellationToken cancellationToken);

    Task<CoreSettings> GetAsync(CancellationToken cancellationToken);

    Task<CoreSettings> SaveAsync(CoreSettings settings, CancellationToken cancellationToken);
}
