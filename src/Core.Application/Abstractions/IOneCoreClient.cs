/*
 * An interface that declares no members.
 */
namespace Core.Application.Abstractions;

public interface IOneCoreClient
{
}
