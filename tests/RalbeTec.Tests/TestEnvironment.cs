using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using RalbeTec.Services;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RalbeTec.Tests;

/// <summary>
/// The app keeps its data under LocalApplicationData, which follows XDG_DATA_HOME on Linux. It is
/// pointed at a temporary folder before AppPaths is first used, and each test starts from an empty
/// one, since AppPaths and CaltevikUrls are process-wide.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Initialize()
    {
        // GetFolderPath gives an empty path for a folder that does not exist yet.
        var dataHome = Directory.CreateTempSubdirectory("ralbetec-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
    }

    public static AppServices NewServices()
    {
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(AppPaths.BaseDirectory))
        {
            Directory.Delete(AppPaths.BaseDirectory, recursive: true);
        }

        CaltevikUrls.SetBaseUrlOverride(null);
        return new AppServices();
    }
}
