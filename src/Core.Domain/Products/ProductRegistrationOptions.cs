/*
 * Options for registering a product: the candidate, a default group and subgroup, a brand by Id or
 * name, flags choosing what to update or activate, CFOP rules, ICMS and IBS/CBS detail lists, and
 * the audit user.
 */
using Core.Domain.Settings;

namespace Core.Domain.Products;

public sealed record ProductRegistrationOptions
{
    public ProductCandidate Product { get; init; } = new();
    public string DefaultGroup { get; init; } = string.Empty;
    public string DefaultSubgroup { get; init; } = string.Empty;
    public long? BrandId { get; init; }
    public string Brand { get; init; } = string.Empty;
    public bool UpdateGroupSubgroup { get; init; }
    public bool UpdateBrand { get; init; }
    public bool ActivateProduct { get; init; }
    public bool UpdatePhoto { get; init; }
    public IReadOnlyList<IcmsCfopRule> IcmsCfopRules { get; init; } = [];
    public IReadOnlyList<IcmsTaxInfo> IcmsDetails { get; init; } = [];
    public IReadOnlyList<IbsCbsTaxInfo> IbsCbsDetails { get; init; } = [];
    public string AuditUser { get; init; } = string.Empty;
    public int? AuditGestoresUserId { get; init; }
    public int? AuditGestoresPersonId { get; init; }
}
