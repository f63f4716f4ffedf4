/*
 * Maps a list of CSTs to one CFOP within the state and another for interstate operations, selected
 * by Tipo and Direcao.
 */
namespace Core.Domain.Settings;

public sealed record IcmsCfopRule
{
    public string Tipo { get; init; } = string.Empty;
    public string Direcao { get; init; } = string.Empty;
    public IReadOnlyList<string> Csts { get; init; } = [];
    public string CfopEstadual { get; init; } = string.Empty;
    public string CfopInterestadual { get; init; } = string.Empty;
}
