using System.Globalization;
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelbenor.Tests;

/// <summary>
/// Points the app's root folder at a fresh temporary folder before any test runs, and lets renders
/// waited for take ten seconds, as on a busy machine.
/// </summary>
internal static class TestRoot
{
    public static string Path { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        Path = Directory.CreateTempSubdirectory("pelbenor-").FullName;
        Environment.SetEnvironmentVariable("RootPath", Path);
        Bunit.BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("en-US");
    }

    /// <summary>
    /// Retries an assertion on a file or a background task, which no render announces, for ten seconds.
    /// </summary>
    public static void Eventually(Action assertion)
    {
        for (var end = DateTime.Now.AddSeconds(10); ; Thread.Sleep(50))
        {
            try
            {
                assertion();
                return;
            }
            catch (Exception) when (DateTime.Now < end)
            {
            }
        }
    }
}
