/*
 * Works out the application's version once, as a three-part string, and keeps it in
 * CurrentVersion.
 */
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace RalbeTec.Services;

public sealed class AppVersionService
{
    public string CurrentVersion { get; }

    public AppVersionService()
    {
        CurrentVersion = ResolveCurrentVersion();
    }

    private static string ResolveCurrentVersion()
    {
        var assemblyVersion = typeof(App).Assembly.GetName().Version;
        if (assemblyVersion is not null)
        {
            // Build is -1 when the assembly version has only two parts, so 2.4 gives "2.4.0"; the
            // revision part is always dropped.
            var build = assemblyVersion.Build >= 0 ? assemblyVersion.Build : 0;
            return $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{build}";
        }

        var fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        if (!string.IsNullOrWhiteSpace(fileVersion))
        {
            var parts = fileVersion.Split('.', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length >= 3
                ? string.Join('.', parts.Take(3))
                : fileVersion;
        }

        return "1.0.0";
    }
}
