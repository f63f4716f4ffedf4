/*
 * Saves a certificate from file name, bytes and password, reports a single status for it, and
 * removes it; saving and reading both return that status.
 */
using Core.Domain.Settings;

namespace Core.Application.Abstractions;

public interface ISefazGtinCertificateStore
{
    Task<SefazGtinCertificateStatus> GetStatusAsync(CancellationToken cancellationToken);

    Task<SefazGtinCertificateStatus> SaveAsync(string fileName, byte[] certificateBytes, string password, CancellationToken cancellationToken);

    Task RemoveAsync(CancellationToken cancellationToken);
}
