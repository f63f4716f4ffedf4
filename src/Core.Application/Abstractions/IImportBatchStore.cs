/*
 * Declares an interface with no members to implement.
 */
namespace Core.Application.Abstractions;

public interface IImportBatchStore
{
}
