/*
 * Saves the cookies a CookieContainer holds for one base URI to a per-key file encrypted with
 * Windows DPAPI for the current user, and later adds them back into a container. SaveAsync turns
 * the cookies into JSON records before encrypting; LoadAsync decrypts and rebuilds them, and
 * ClearAsync deletes the file. The file name is a hash of the key, so any key string maps to a
 * fixed-length valid name.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalbeTec.Services;

public sealed class CookieStore
{
    public async Task SaveAsync(string key, CookieContainer cookies, Uri baseUri)
    {
        var path = GetPath(key);
        var data = GetCookies(cookies, baseUri);
        // No extra entropy is given, so only the same Windows user account can decrypt the file.
        var encrypted = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(data), null, DataProtectionScope.CurrentUser);
        await File.WriteAllBytesAsync(path, encrypted);
    }

    public async Task LoadAsync(string key, CookieContainer cookies, Uri baseUri)
    {
        var path = GetPath(key);
        // A missing file loads nothing and leaves the container unchanged.
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            var encrypted = await File.ReadAllBytesAsync(path);
            var json = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            // A JSON null decodes to an empty list.
            var items = JsonSerializer.Deserialize<List<PersistedCookie>>(json) ?? [];

            foreach (var item in items)
            {
                var cookie = new Cookie(item.Name, item.Value, item.Path, item.Domain)
                {
                    HttpOnly = item.HttpOnly,
                    Secure = item.Secure
                };

                if (item.Expires.HasValue)
                {
                    // Expiry is stored in UTC and re-tagged as UTC on load; records without one
                    // stay session cookies.
                    cookie.Expires = DateTime.SpecifyKind(item.Expires.Value, DateTimeKind.Utc);
                }

                // Any failure, including decryption under another user, ends the loop, keeping
                // cookies already added and skipping the rest.
                cookies.Add(baseUri, cookie);
            }
        }
        catch
        {
            // Ignore corrupted cookie blobs.
        }
    }

    public Task ClearAsync(string key)
    {
        var path = GetPath(key);
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        return Task.CompletedTask;
    }

    private static string GetPath(string key)
    {
        // SHA-256 gives 64 lowercase hex characters, plus ".bin".
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        var fileName = Convert.ToHexString(hash).ToLowerInvariant() + ".bin";
        return Path.Combine(AppPaths.CookieDirectory, fileName);
    }

    private static List<PersistedCookie> GetCookies(CookieContainer cookies, Uri baseUri)
    {
        var collection = cookies.GetCookies(baseUri);
        var result = new List<PersistedCookie>();
        foreach (Cookie cookie in collection)
        {
            // DateTime.MinValue marks a cookie without expiry and is saved as null.
            result.Add(new PersistedCookie(
                cookie.Name,
                cookie.Value,
                cookie.Domain,
                cookie.Path,
                cookie.Expires == DateTime.MinValue ? null : cookie.Expires.ToUniversalTime(),
                cookie.HttpOnly,
                cookie.Secure));
        }

        return result;
    }

    private sealed record PersistedCookie(
        string Name,
        string Value,
        string Domain,
        string Path,
        DateTime? Expires,
        bool HttpOnly,
        bool Secure);
}
