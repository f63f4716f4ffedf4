/*
 * All settings in one record; each section defaults to an empty instance, not null.
 */
namespace Core.Domain.Settings;

public sealed record CoreSettings
{
    public MixFiscalSettings MixFiscal { get; init; } = new();
    public GestoresSettings Gestores { get; init; } = new();
    public TaxSettings Tax { get; init; } = new();
}
