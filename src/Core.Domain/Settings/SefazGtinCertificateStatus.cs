/*
 * Certificate state as the store reports it: whether one is configured, its file, subject,
 * document, optional expiry and a message.
 */
namespace Core.Domain.Settings;

public sealed record SefazGtinCertificateStatus
{
    public bool Configured { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string Subject { get; init; } = string.Empty;
    public string Document { get; init; } = string.Empty;
    public DateTimeOffset? ValidUntil { get; init; }
    public string Message { get; init; } = string.Empty;
}
