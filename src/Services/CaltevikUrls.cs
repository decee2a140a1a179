using System.Text.RegularExpressions;

namespace RalbeTec.Services;

public static class CaltevikUrls
{
    private static string? _baseUrlOverride;

    public static void SetBaseUrlOverride(string? baseUrl) => _baseUrlOverride = Normalize(baseUrl);

    /// <summary>
    /// An explicit override wins over the environment, and the environment is re-read on each
    /// access. The ?? picks the first variable that is set before it is normalized, so an invalid
    /// CALTEVIK_BASE_URL yields null and EXPO_PUBLIC_CALTEVIK_BASE_URL is not consulted.
    /// </summary>
    public static string? CurrentBaseUrl =>
        _baseUrlOverride
        ?? Normalize(
            Environment.GetEnvironmentVariable("CALTEVIK_BASE_URL")
            ?? Environment.GetEnvironmentVariable("EXPO_PUBLIC_CALTEVIK_BASE_URL")
        );

    public static string GetBaseUrlForTenant(string domain)
    {
        var trimmed = (domain ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return string.Empty;
        }

        // A full absolute URL (with "://") is kept as given, but only for http or https. Any other
        // scheme gives an empty string. A host and port such as "localhost:5180" is no URL.
        if (trimmed.Contains("://") && Uri.TryCreate(trimmed, UriKind.Absolute, out var explicitUri))
        {
            return explicitUri.Scheme is "http" or "https"
                ? TrimSlashes(explicitUri.ToString())
                : string.Empty;
        }

        var isLocal =
            trimmed == "localhost"
            || trimmed.StartsWith("localhost:")
            || trimmed == "127.0.0.1"
            || trimmed.StartsWith("127.0.0.1:")
            || Regex.IsMatch(trimmed, @"^[0-9]{1,3}(\.[0-9]{1,3}){3}(:\d+)?$");
        var scheme = isLocal ? "http" : "https";
        var path = isLocal ? "/caltevik" : "/";
        return Uri.TryCreate($"{scheme}://{trimmed}{path}", UriKind.Absolute, out var uri)
            ? TrimSlashes(uri.ToString())
            : string.Empty;
    }

    public static string RequireBaseUrl()
    {
        var baseUrl = CurrentBaseUrl;
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new InvalidOperationException("Server not configured. Select a school first.");
        }

        return baseUrl;
    }

    /// <summary>
    /// Throws when no base URL is configured. A missing leading slash is added, so "api/x" gives
    /// base + "/api/x".
    /// </summary>
    public static string BuildUrl(string path)
        => RequireBaseUrl() + (path.StartsWith('/') ? path : "/" + path);

    public static string CombineUrl(string baseUrl, string path)
        => TrimSlashes(baseUrl) + (path.StartsWith('/') ? path : "/" + path);

    private static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri))
        {
            return null;
        }

        return uri.Scheme is "http" or "https"
            ? TrimSlashes(uri.ToString())
            : null;
    }

    /// <summary>
    /// TrimEnd removes every trailing slash, not just one.
    /// </summary>
    private static string TrimSlashes(string value)
        => value.TrimEnd('/');
}
