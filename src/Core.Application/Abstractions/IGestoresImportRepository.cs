/*
 * Declares an interface with no members, so implementing it requires nothing.
 */
namespace Core.Application.Abstractions;

public interface IGestoresImportRepository
{
}
