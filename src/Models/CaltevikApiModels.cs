/*
 * Immutable records for API call outcomes and for desktop update release metadata.
 */
namespace RalbeTec.Models;

public sealed record ApiResult(bool Ok, string? Error = null, Dictionary<string, object?>? Data = null)
{
    /// <summary>
    /// Success leaves Error null, while Failure needs an error message; both take an optional data
    /// dictionary.
    /// </summary>
    public static ApiResult Success(Dictionary<string, object?>? data = null) => new(true, null, data);
    public static ApiResult Failure(string error, Dictionary<string, object?>? data = null) => new(false, error, data);
}

public sealed record DesktopUpdateRelease(
    string AppName,
    string Version,
    string DownloadUrl,
    string Sha256,
    string ReleaseNotes,
    bool Mandatory);
