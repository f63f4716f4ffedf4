/*
 * A brand entry with a database Id and a numeric Code.
 */
namespace Core.Domain.Products;

public sealed record ProductBrand
{
    public long Id { get; init; }
    public int Code { get; init; }
    public string Description { get; init; } = string.Empty;
}
