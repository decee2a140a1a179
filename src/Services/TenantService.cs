/*
 * Fetches the public tenant list with the provisioner flag set and turns valid entries into
 * TenantInfo values. Also builds absolute URLs from the required base URL.
 */
using System.Text.Json;
using RalbeTec.Models;

namespace RalbeTec.Services;

public sealed class TenantService(CaltevikApiClient api, AppConfigurationService configuration)
{
    private readonly AppConfigurationService _configuration = configuration;

    public async Task<List<TenantInfo>> LoadPublicTenantsAsync()
    {
        var root = (await api.GetAsync(
            "/tenants/api.php",
            new Dictionary<string, string>
            {
                ["action"]  = "public_list",
            },
            useProvisioner: true)).RootElement;

        // A missing or false ok property gives an empty list rather than an error. GetBoolean
        // throws if ok is present but not a JSON boolean.
        if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
            return [];

        var items = new List<TenantInfo>();
        if (root.TryGetProperty("tenants", out var tenants) && tenants.ValueKind == JsonValueKind.Array)
        {
            foreach (var tenant in tenants.EnumerateArray())
            {
                // Names are trimmed, and domains are trimmed and lowercased. Entries that lack
                // either field, or whose value is null or blank, are skipped. GetString throws on
                // non-string values.
                var name = tenant.TryGetProperty("name", out var nameEl) ? nameEl.GetString()?.Trim() : null;
                var domain = tenant.TryGetProperty("domain", out var domainEl) ? domainEl.GetString()?.Trim().ToLowerInvariant() : null;
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(domain))
                    continue;

                items.Add(new TenantInfo(name, domain));
            }
        }

        return items;
    }

    public string BuildOpenUrl(string path)
    {
        return CaltevikUrls.CombineUrl(CaltevikUrls.RequireBaseUrl(), path);
    }
}
