/*
 * Tax rules; IcmsCfopRules defaults to an empty list.
 */
namespace Core.Domain.Settings;

public sealed record TaxSettings
{
    public IReadOnlyList<IcmsCfopRule> IcmsCfopRules { get; init; } = [];
}
