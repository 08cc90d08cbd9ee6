using System.Runtime.CompilerServices;

namespace Pelbenor.Tests;

/// <summary>
/// Points the app's root folder at a fresh temporary folder before any test runs.
/// </summary>
internal static class TestRoot
{
    public static string Path { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        Path = Directory.CreateTempSubdirectory("pelbenor-").FullName;
        Environment.SetEnvironmentVariable("RootPath", Path);
    }
}
