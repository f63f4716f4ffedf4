/*
 * MixFiscal base URL and access token.
 */
namespace Core.Domain.Settings;

public sealed record MixFiscalSettings
{
    public string BaseUrl { get; init; } = string.Empty;
    public string Token { get; init; } = string.Empty;
}
