using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.Tests;

/// <summary>
/// Joins the services as a host does, with CORE_DATA_DIR pointed at a fresh temporary folder.
/// Tests run one at a time because CORE_DATA_DIR is read from the process environment.
/// </summary>
internal static class TestHost
{
    public static ServiceProvider Create(out string dataDir)
    {
        dataDir = Directory.CreateTempSubdirectory("core-tests-").FullName;
        Environment.SetEnvironmentVariable("CORE_DATA_DIR", dataDir);
        Environment.SetEnvironmentVariable("CORE_SETTINGS_SECRET_KEY", null);
        return new ServiceCollection().AddCoreInfrastructure().BuildServiceProvider();
    }
}
