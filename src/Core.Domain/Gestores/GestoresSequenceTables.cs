namespace Core.Domain.Gestores;

public static class GestoresSequenceTables
{
    /// <summary>
    /// Every table that product registration draws a number for.
    /// </summary>
    public static IReadOnlyList<string> ProductRegistrationRequired { get; } = GestoresSequenceColumns.All.Keys.ToArray();
}
