using Core.Application.Abstractions;

namespace Core.Infrastructure.One;

// Registered by AddCoreInfrastructure; no code in this source calls it yet.
public sealed class OneCoreClient : IOneCoreClient
{
    public OneCoreClient(HttpClient httpClient)
    {
    }
}
