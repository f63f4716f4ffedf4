namespace Core.Domain.Settings;

/// <summary>
/// Built-in CFOP rules used when the settings hold none: sale ("V") and purchase ("C"), each for
/// the CSTs taxed without and with tax substitution. Direcao is left blank, so the direction
/// follows from Tipo.
/// </summary>
public static class DefaultIcmsCfopRules
{
    private static readonly string[] WithoutSubstitution =
        ["000", "020", "040", "041", "050", "051", "090", "101", "102", "103", "300", "400", "900"];

    private static readonly string[] WithSubstitution =
        ["010", "030", "060", "070", "201", "202", "203", "500"];

    public static IReadOnlyList<IcmsCfopRule> All { get; } =
    [
        new() { Tipo = "V", Csts = WithoutSubstitution, CfopEstadual = "5102", CfopInterestadual = "6102" },
        new() { Tipo = "V", Csts = WithSubstitution, CfopEstadual = "5405", CfopInterestadual = "6404" },
        new() { Tipo = "C", Csts = WithoutSubstitution, CfopEstadual = "1102", CfopInterestadual = "2102" },
        new() { Tipo = "C", Csts = WithSubstitution, CfopEstadual = "1403", CfopInterestadual = "2403" },
    ];
}
