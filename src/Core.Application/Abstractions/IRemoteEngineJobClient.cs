/*
 * Declares no members, so any class can implement it.
 */
namespace Core.Application.Abstractions;

public interface IRemoteEngineJobClient
{
}
