/*
 * A locally stored user whose tenant details are kept as JSON, plus a value-label option pair.
 */
using System.Text.Json;

namespace RalbeTec.Models;

public sealed record OfflineUser(
    string UserKey,
    string TenantJson,
    string DisplayName,
    string Username,
    string? PinHash,
    string? PinSalt,
    bool PinSkipped,
    long CreatedAt,
    long? LastLoginAt)
{
    public TenantInfo? Tenant
    {
        get
        {
            // Parsed again on every access. Malformed JSON yields null, which makes TenantName
            // empty.
            try { return JsonSerializer.Deserialize<TenantInfo>(TenantJson); }
            catch { return null; }
        }
    }

    /// <summary>
    /// A whitespace-only hash counts as no PIN.
    /// </summary>
    public bool HasPin => !string.IsNullOrWhiteSpace(PinHash);

    public string TenantName => Tenant?.Name ?? string.Empty;
}

public sealed record OptionItem(string Value, string Label);
