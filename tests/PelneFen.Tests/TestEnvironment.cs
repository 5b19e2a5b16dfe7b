using System.Runtime.CompilerServices;

namespace PelneFen.Tests;

/// <summary>
/// Points the per-user data folder (licence files) at a fresh temporary folder before any test
/// runs, so tests never read or write the real user's files.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        var root = Path.Combine(Path.GetTempPath(), "PelneFen.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
    }
}
