/*
 * Builds the infrastructure registrations and keeps the service types from the abstractions
 * namespace, expecting exactly nine. Each one must then resolve inside a scope from a provider
 * built with ValidateOnBuild and ValidateScopes on.
 */
using Core.Application.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Core.Tests;

public class DependencyInjectionTests
{
    [Fact]
    public void EveryRegisteredInterfaceResolvesInAScope()
    {
        var services = new ServiceCollection().AddCoreInfrastructure();
        var interfaces = services
            .Select(descriptor => descriptor.ServiceType)
            .Where(type => type.Namespace == typeof(ICoreSettingsStore).Namespace)
            .ToArray();
        // The host it returns is discarded; the call runs here before the provider is built.
        TestHost.Create(out _);
        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
        using var scope = provider.CreateScope();

        Assert.Equal(9, interfaces.Length);
        foreach (var type in interfaces)
        {
            Assert.IsAssignableFrom(type, scope.ServiceProvider.GetRequiredService(type));
        }
    }
}
