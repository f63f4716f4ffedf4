/*
 * Registration outcome: success, product Id, message, actions and warnings.
 */
namespace Core.Domain.Products;

public sealed record ProductRegistrationResult(
    bool Success,
    long? ProductId,
    string Message,
    IReadOnlyList<string> Actions,
    IReadOnlyList<string> Warnings);
