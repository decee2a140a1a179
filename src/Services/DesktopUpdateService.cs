/*
 * Checks a server for a newer desktop release, asks the user about it, then downloads, hash-checks
 * and runs the installer before closing the app. CheckForUpdatesAsync lets one check run at a time
 * and hands off to a core routine that goes through the connectivity test, fetch and validation of
 * the release, version comparison and finally the prompt. Startup checks stay silent on every
 * outcome except an available update. User-initiated checks also report no connection, failures,
 * no release and being up to date in dialogs. For a mandatory release the app either launches the
 * installer and exits, or exits without updating.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using RalbeTec.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace RalbeTec.Services;

public sealed class DesktopUpdateService
{
    private readonly AppConfigurationService _configuration;
    private readonly AppVersionService _version;
    private readonly AppLogger _logger;
    private readonly ConnectivityService _connectivity;
    /// <summary>
    /// One client serves both the small release request and the installer download, and both share
    /// the five-minute timeout set in the constructor.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// One-slot gate: a manual check that overlaps the startup check waits for it instead of
    /// running alongside it, so two prompts or downloads do not race over the same installer file.
    /// </summary>
    private readonly SemaphoreSlim _checkLock = new(1, 1);

    public DesktopUpdateService(
        AppConfigurationService configuration,
        AppVersionService version,
        AppLogger logger,
        ConnectivityService connectivity)
    {
        _configuration = configuration;
        _version = version;
        _logger = logger;
        _connectivity = connectivity;
        _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
    }

    /// <summary>
    /// The lock is released in finally, so an exception escaping the core does not block later
    /// checks. Such an exception can come from an info dialog in the offline, no-release or
    /// up-to-date branches, for example when the main window is not ready.
    /// </summary>
    public async Task CheckForUpdatesAsync(bool userInitiated)
    {
        await _checkLock.WaitAsync();
        try
        {
            await CheckForUpdatesCoreAsync(userInitiated);
        }
        finally
        {
            _checkLock.Release();
        }
    }

    private async Task CheckForUpdatesCoreAsync(bool userInitiated)
    {
        // The trigger text is only used in the log.
        var trigger = userInitiated ? "manual" : "startup";
        await _logger.LogInfoAsync($"Desktop update check started. Trigger={trigger}");
        await _logger.LogInfoAsync($"Current app version: {_version.CurrentVersion}");

        if (!_connectivity.IsOnline)
        {
            await _logger.LogInfoAsync("Update check skipped because no network connection is available.");
            if (userInitiated)
            {
                await ShowInfoDialogAsync("No internet connection", "RalbeTec could not check for updates because no network connection is available.");
            }

            return;
        }

        DesktopUpdateRelease? release;
        try
        {
            // Any failure here lands in the catch below, whether it is an HTTP error status, a
            // timeout, malformed JSON or a missing or invalid field. Manual checks show the
            // exception message as it is.
            release = await GetLatestReleaseAsync();
        }
        catch (Exception ex)
        {
            await _logger.LogErrorAsync("Desktop update check failed before a valid response was received.", ex);
            if (userInitiated)
            {
                await ShowInfoDialogAsync("Update check failed", ex.Message);
            }

            return;
        }

        if (release is null)
        {
            await _logger.LogInfoAsync("No active desktop release is currently published on the server.");
            if (userInitiated)
            {
                await ShowInfoDialogAsync("No update available", $"No active release is currently published for {_configuration.AppDisplayName}.");
            }

            return;
        }

        await _logger.LogInfoAsync($"Latest server version: {release.Version}");

        // A result of zero or less ends the check. Only a positive result goes on to the prompt.
        if (SemanticVersionComparer.Compare(release.Version, _version.CurrentVersion) <= 0)
        {
            await _logger.LogInfoAsync("Current version is already the latest version.");
            if (userInitiated)
            {
                await ShowInfoDialogAsync(
                    "You’re up to date",
                    $"{_configuration.AppDisplayName} is already on the latest version.{Environment.NewLine}{Environment.NewLine}Current version: {_version.CurrentVersion}");
            }

            return;
        }

        await _logger.LogInfoAsync($"Update available. Current={_version.CurrentVersion}; Latest={release.Version}; Mandatory={release.Mandatory}");

        try
        {
            // Download and launch errors are handled inside the prompt, so this catch mostly sees
            // failures from building or showing its dialog.
            await PromptForUpdateAsync(release, userInitiated);
        }
        catch (Exception ex)
        {
            await _logger.LogErrorAsync("Desktop update prompt failed.", ex);
            if (userInitiated)
            {
                await ShowInfoDialogAsync("Update failed", ex.Message);
            }
        }
    }

    /// <summary>
    /// The body is read before the status check, and an empty or whitespace body is parsed as "{}".
    /// That empty object has no updateAvailable flag, so it fails as a missing 'appName' and does
    /// not count as "no release".
    /// </summary>
    private async Task<DesktopUpdateRelease?> GetLatestReleaseAsync()
    {
        var endpoint = BuildLatestReleaseEndpoint();
        using var response = await _httpClient.GetAsync(endpoint);
        var body = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Update endpoint returned HTTP {(int)response.StatusCode}.");
        }

        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var root = document.RootElement;

        // Only a literal JSON false means no release. A missing flag, true or any other value
        // falls through and the response is parsed as a release.
        if (root.TryGetProperty("updateAvailable", out var updateAvailable) &&
            updateAvailable.ValueKind == JsonValueKind.False)
        {
            return null;
        }

        var appName = ReadRequiredString(root, "appName");
        var version = ReadRequiredString(root, "version");
        var downloadUrl = ReadRequiredString(root, "downloadUrl");
        // The hash is lowercased before the regex check, so a server sending uppercase hex still
        // passes.
        var sha256 = ReadRequiredString(root, "sha256").ToLowerInvariant();
        var releaseNotes = root.TryGetProperty("releaseNotes", out var notesProperty)
            ? notesProperty.GetString() ?? string.Empty
            : string.Empty;
        // Only JSON true makes a release mandatory. The string "true", null or a missing property
        // all give false.
        var mandatory = root.TryGetProperty("mandatory", out var mandatoryProperty) &&
                        mandatoryProperty.ValueKind == JsonValueKind.True;

        if (!SemanticVersionComparer.IsValid(version))
        {
            throw new InvalidOperationException($"The server returned an invalid version: {version}");
        }

        // Relative URLs and any scheme other than https, plain http included, are rejected before
        // anything is downloaded.
        if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out var downloadUri) || downloadUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("The update download URL must be an absolute HTTPS URL.");
        }

        // A SHA-256 digest is 32 bytes, which is 64 hex characters, and they must all be lowercase
        // after the lowering above.
        if (!Regex.IsMatch(sha256, "^[a-f0-9]{64}$"))
        {
            throw new InvalidOperationException("The server returned an invalid SHA256 hash.");
        }

        return new DesktopUpdateRelease(appName, version, downloadUrl, sha256, releaseNotes, mandatory);
    }

    private async Task PromptForUpdateAsync(DesktopUpdateRelease release, bool userInitiated)
    {
        var title = release.Mandatory ? "Update required" : "Update available";
        var closeText = release.Mandatory ? "Update now" : "Later";

        var message = release.Mandatory
            ? $"This update is required to continue using {_configuration.AppDisplayName}.{Environment.NewLine}{Environment.NewLine}Current version: {_version.CurrentVersion}{Environment.NewLine}Required version: {release.Version}{Environment.NewLine}{Environment.NewLine}Release notes:{Environment.NewLine}{FormatReleaseNotes(release.ReleaseNotes)}"
            : $"A new version of {_configuration.AppDisplayName} is available.{Environment.NewLine}{Environment.NewLine}Current version: {_version.CurrentVersion}{Environment.NewLine}Latest version: {release.Version}{Environment.NewLine}{Environment.NewLine}Release notes:{Environment.NewLine}{FormatReleaseNotes(release.ReleaseNotes)}";

        // Only the optional case passes a close button label. A mandatory prompt therefore shows
        // the single "Update now" button.
        var result = await ShowPromptDialogAsync(title, message, "Update now", release.Mandatory ? null : closeText);

        // Any result other than Primary counts as a decline, whether that is the "Later" button or
        // a dismissal that yields None.
        if (result != ContentDialogResult.Primary)
        {
            if (release.Mandatory)
            {
                await _logger.LogInfoAsync("Mandatory update was declined or dismissed. The application will exit.");
                Application.Current.Exit();
                return;
            }

            await _logger.LogInfoAsync("User postponed an optional update.");
            if (userInitiated)
            {
                await ShowInfoDialogAsync("Update postponed", "You can install the new version later from Settings.");
            }

            return;
        }

        // Errors are shown even for startup checks because the user has just chosen to update. A
        // mandatory update exits only after that dialog is closed.
        try
        {
            var installerPath = await DownloadAndVerifyInstallerAsync(release);
            await LaunchInstallerAsync(installerPath);
        }
        catch (Exception ex)
        {
            await _logger.LogErrorAsync("Desktop update failed.", ex);
            await ShowInfoDialogAsync("Update failed", ex.Message);
            if (release.Mandatory)
            {
                Application.Current.Exit();
            }
        }
    }

    private async Task<string> DownloadAndVerifyInstallerAsync(DesktopUpdateRelease release)
    {
        await _logger.LogInfoAsync($"Installer download started: {release.DownloadUrl}");

        var uri = new Uri(release.DownloadUrl, UriKind.Absolute);
        var fileName = Path.GetFileName(uri.LocalPath);
        if (string.IsNullOrWhiteSpace(fileName) || !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            fileName = $"{_configuration.DesktopUpdateAppName}-{release.Version}.exe";
        }

        AppPaths.EnsureCreated();
        var targetPath = Path.Combine(AppPaths.UpdatesDirectory, fileName);

        // Removes any earlier file of the same name, so only this download is left at the path
        // that is later hashed and launched.
        if (File.Exists(targetPath))
        {
            File.Delete(targetPath);
        }

        // ResponseHeadersRead returns once the headers arrive. The body is then streamed to disk
        // instead of being buffered whole in memory.
        using var response = await _httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        // The block scope disposes the file stream before hashing, so ComputeSha256Async reads the
        // complete file written to disk.
        await using (var remoteStream = await response.Content.ReadAsStreamAsync())
        await using (var fileStream = File.Create(targetPath))
        {
            await remoteStream.CopyToAsync(fileStream);
        }

        await _logger.LogInfoAsync($"Installer download completed: {targetPath}");

        var actualSha256 = await ComputeSha256Async(targetPath);
        // On a mismatch the file is deleted and the exception goes up to PromptForUpdateAsync,
        // which shows its message.
        if (!string.Equals(actualSha256, release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            await _logger.LogInfoAsync($"Installer SHA256 verification failed. Expected={release.Sha256}; Actual={actualSha256}");
            File.Delete(targetPath);
            throw new InvalidOperationException("The downloaded installer failed SHA256 verification and was not launched.");
        }

        await _logger.LogInfoAsync("Installer SHA256 verification succeeded.");
        return targetPath;
    }

    private async Task LaunchInstallerAsync(string installerPath)
    {
        await _logger.LogInfoAsync($"Launching installer: {installerPath}");

        // The arguments come from configuration. UseShellExecute hands the path to the Windows
        // shell to start.
        var startInfo = new ProcessStartInfo
        {
            FileName = installerPath,
            Arguments = _configuration.DesktopUpdateSilentInstallArguments,
            UseShellExecute = true
        };

        // The app exits only after Process.Start returns a process. A null result throws instead,
        // so the app keeps running and the failure is reported.
        var process = Process.Start(startInfo);
        if (process is null)
        {
            throw new InvalidOperationException("The update installer could not be launched.");
        }

        await _logger.LogInfoAsync("Installer launched successfully. The application will now exit.");
        Application.Current.Exit();
    }

    private Uri BuildLatestReleaseEndpoint()
    {
        // The base URL and path come from configuration and are joined by CaltevikUrls.CombineUrl.
        var builder = new UriBuilder(
            CaltevikUrls.CombineUrl(
                _configuration.ProvisionerBaseUrl,
                _configuration.DesktopUpdateLatestEndpointPath));

        // Assigning Query replaces any query string already on the combined URL. An app name of
        // "Ralbe Tec" becomes "app=Ralbe%20Tec".
        builder.Query = $"app={Uri.EscapeDataString(_configuration.DesktopUpdateAppName)}";
        return builder.Uri;
    }

    /// <summary>
    /// A missing property, or one holding a number, null or another non-string, is reported as
    /// missing. A whitespace-only string is reported as empty. Otherwise the value comes back
    /// trimmed, so " 1.2.0 " gives "1.2.0".
    /// </summary>
    private static string ReadRequiredString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property) || property.ValueKind != JsonValueKind.String)
        {
            throw new InvalidOperationException($"The update server response is missing '{propertyName}'.");
        }

        var value = property.GetString()?.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException($"The update server response contains an empty '{propertyName}'.");
        }

        return value;
    }

    private static async Task<string> ComputeSha256Async(string filePath)
    {
        await using var stream = File.OpenRead(filePath);
        using var sha256 = SHA256.Create();
        var hash = await sha256.ComputeHashAsync(stream);
        // Convert.ToHexString yields uppercase, so the result is lowered to the same 64-character
        // form that GetLatestReleaseAsync stores.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string FormatReleaseNotes(string releaseNotes)
    {
        // Null, empty or whitespace-only notes get placeholder text. Otherwise the notes are
        // trimmed.
        return string.IsNullOrWhiteSpace(releaseNotes) ? "No release notes provided." : releaseNotes.Trim();
    }

    private static FrameworkElement BuildDialogContent(string message)
    {
        // Caps the dialog body at 320 pixels high so long release notes scroll. The text wraps at
        // 460 pixels wide.
        var scrollViewer = new ScrollViewer
        {
            MaxHeight = 320
        };

        scrollViewer.Content = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 460
        };

        return scrollViewer;
    }

    private static async Task ShowInfoDialogAsync(string title, string message)
    {
        // Shows only a Close button, and ShowAsync completes when the dialog is closed.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = BuildDialogContent(message),
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = GetDialogXamlRoot()
        };

        await dialog.ShowAsync();
    }

    private static async Task<ContentDialogResult> ShowPromptDialogAsync(
        string title,
        string message,
        string primaryButtonText,
        string? closeButtonText)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = BuildDialogContent(message),
            PrimaryButtonText = primaryButtonText,
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = GetDialogXamlRoot()
        };

        // Without a close label the dialog has only its primary button. PromptForUpdateAsync
        // relies on this for mandatory updates.
        if (!string.IsNullOrWhiteSpace(closeButtonText))
        {
            dialog.CloseButtonText = closeButtonText;
        }

        return await dialog.ShowAsync();
    }

    private static XamlRoot GetDialogXamlRoot()
    {
        // Dialogs are attached to the main window's content. Before that window exists or has
        // content, this throws, and the calling method's error handling receives the exception.
        if (App.MainWindow?.Content is FrameworkElement contentElement && contentElement.XamlRoot is not null)
        {
            return contentElement.XamlRoot;
        }

        throw new InvalidOperationException("The update dialog could not be shown because the application window is not ready.");
    }
}
