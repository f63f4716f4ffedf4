/*
 * Resolves and creates on every call the data directory for settings and keys: CORE_DATA_DIR,
 * expanded and made absolute, otherwise a folder under the user's application data.
 */
namespace Core.Infrastructure.Settings;

internal static class CoreSettingsPaths
{
    public static string ResolveRoot()
    {
        var configured = Environment.GetEnvironmentVariable("CORE_DATA_DIR");
        var root = string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelmeTra", "Core")
            : Path.GetFullPath(Environment.ExpandEnvironmentVariables(configured));

        Directory.CreateDirectory(root);
        return root;
    }
}
