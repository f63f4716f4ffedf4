/*
 * Validation outcome for a Gestores connection, with any missing sequences.
 */
namespace Core.Domain.Settings;

public sealed record GestoresStatus(bool Valid, string Message, IReadOnlyList<string> MissingSequences);
