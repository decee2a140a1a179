/*
 * Reads five string settings once, at construction, and exposes them as read-only properties. If
 * appsettings.json sits in the app's base directory, every value comes from the same-named
 * top-level JSON property, and a missing property or a JSON null falls back to a built-in default;
 * no environment variable is read in that case. Without the file, values come from environment
 * variables with the same defaults, except the display name, which is then always the default.
 */
using System.Text.Json;

namespace RalbeTec.Services;

public sealed class AppConfigurationService
{
    public string ProvisionerBaseUrl { get; }
    public string AppDisplayName { get; }
    public string DesktopUpdateAppName { get; }
    public string DesktopUpdateLatestEndpointPath { get; }
    public string DesktopUpdateSilentInstallArguments { get; }

    public AppConfigurationService()
    {
        var configPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (File.Exists(configPath))
        {
            // The file is read and parsed in full; malformed JSON throws out of the constructor
            // rather than falling back, and a property that is present but neither a string nor
            // null makes GetString throw.
            using var document = JsonDocument.Parse(File.ReadAllText(configPath));
            var root = document.RootElement;
            ProvisionerBaseUrl = root.TryGetProperty("ProvisionerBaseUrl", out var provisioner)
                ? provisioner.GetString() ?? "https://provisioner.example"
                : "https://provisioner.example";
            AppDisplayName = root.TryGetProperty("AppDisplayName", out var appName)
                ? appName.GetString() ?? "RalbeTec"
                : "RalbeTec";
            DesktopUpdateAppName = root.TryGetProperty("DesktopUpdateAppName", out var updateAppName)
                ? updateAppName.GetString() ?? "ralbetec"
                : "ralbetec";
            DesktopUpdateLatestEndpointPath = root.TryGetProperty("DesktopUpdateLatestEndpointPath", out var latestPath)
                ? latestPath.GetString() ?? "/api/desktop-updates/latest/"
                : "/api/desktop-updates/latest/";
            DesktopUpdateSilentInstallArguments = root.TryGetProperty("DesktopUpdateSilentInstallArguments", out var installArgs)
                ? installArgs.GetString() ?? "/VERYSILENT /NORESTART /SP-"
                : "/VERYSILENT /NORESTART /SP-";
            // Returning here keeps the environment-variable branch from overwriting the values
            // just taken from the file.
            return;
        }

        // Environment variables are read only when there is no settings file. The provisioner URL
        // checks CALTEVIK_ first, then EXPO_PUBLIC_.
        ProvisionerBaseUrl =
            Environment.GetEnvironmentVariable("CALTEVIK_PROVISIONER_BASE_URL")
            ?? Environment.GetEnvironmentVariable("EXPO_PUBLIC_PROVISIONER_BASE_URL")
            ?? "https://provisioner.example";
        AppDisplayName = "RalbeTec";
        DesktopUpdateAppName = Environment.GetEnvironmentVariable("RALBETEC_UPDATE_APP_NAME") ?? "ralbetec";
        DesktopUpdateLatestEndpointPath = Environment.GetEnvironmentVariable("RALBETEC_UPDATE_LATEST_PATH") ?? "/api/desktop-updates/latest/";
        DesktopUpdateSilentInstallArguments = Environment.GetEnvironmentVariable("RALBETEC_UPDATE_SILENT_ARGS") ?? "/VERYSILENT /NORESTART /SP-";
    }
}
