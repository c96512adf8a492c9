using System.Runtime.CompilerServices;
using VltkControlCenter.Services;

// The tests share AppDataPaths' folders, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VltkControlCenter.Tests;

internal static class TestHome
{
    // AppDataPaths reads these once, so they are set before any test touches it.
    [ModuleInitializer]
    internal static void PointAtTemporaryFolders()
    {
        var root = Path.Combine(Path.GetTempPath(), "vltk-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("VLTK_DATA_HOME", Path.Combine(root, "data"));
        Environment.SetEnvironmentVariable("VLTK_LEGACY_HOME", Path.Combine(root, "legacy"));
    }

    internal static void Reset()
    {
        foreach (var folder in new[] { AppDataPaths.DataRoot, AppDataPaths.LegacyRoot })
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
        }
        Directory.CreateDirectory(AppDataPaths.LegacyRoot);
    }
}
