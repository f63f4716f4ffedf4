using Core.Application.Abstractions;

namespace Core.Infrastructure.RemoteEngine;

// Registered by AddCoreInfrastructure; no code in this source calls it yet.
public sealed class RemoteEngineJobClient : IRemoteEngineJobClient
{
    public RemoteEngineJobClient(HttpClient httpClient)
    {
    }
}
