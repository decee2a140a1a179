/*
 * Keeps locally known users in the offline_users SQLite table and manages an optional PIN for each
 * user. Every public method first calls database.InitializeAsync and then opens its own
 * connection, so callers need no setup order. UpsertProfileAsync creates a row with an empty PIN
 * hash and salt, which HasPinAsync and HasAnyWithPinAsync treat as no PIN. SetPinAsync later fills
 * both and clears the skip flag. PIN checks re-derive a PBKDF2-SHA256 hash from the stored random
 * salt plus the user key and compare it in fixed time.
 */
using System.Text.Json;
using RalbeTec.Models;
using Microsoft.Data.Sqlite;

namespace RalbeTec.Services;

public sealed class OfflineUserRepository(CaltevikDatabase database)
{
    public async Task<List<OfflineUser>> GetAllAsync()
    {
        await database.InitializeAsync();
        await using var conn = await database.OpenAsync();
        var cmd = conn.CreateCommand();
        // Users who logged in most recently come first, and ties on last_login_at fall back to the
        // newest created_at.
        cmd.CommandText = """
            SELECT user_key, tenant_json, display_name, username, pin_hash, pin_salt, pin_skipped, created_at, last_login_at
            FROM offline_users
            ORDER BY last_login_at DESC, created_at DESC
            """;
        return await ReadRowsAsync(cmd);
    }

    public async Task<OfflineUser?> GetByKeyAsync(string userKey)
    {
        await database.InitializeAsync();
        await using var conn = await database.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT user_key, tenant_json, display_name, username, pin_hash, pin_salt, pin_skipped, created_at, last_login_at
            FROM offline_users WHERE user_key = $key LIMIT 1
            """;
        cmd.Parameters.AddWithValue("$key", userKey);

        // Reuses the shared row reader. With LIMIT 1 the list holds at most one entry, and an
        // unknown key yields null.
        var rows = await ReadRowsAsync(cmd);
        return rows.FirstOrDefault();
    }

    public async Task<bool> HasAnyAsync()
    {
        await database.InitializeAsync();
        await using var conn = await database.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM offline_users";
        var result = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(result ?? 0) > 0;
    }

    public async Task<bool> HasAnyWithPinAsync()
    {
        await database.InitializeAsync();
        await using var conn = await database.OpenAsync();
        var cmd = conn.CreateCommand();
        // Rows created by UpsertProfileAsync store an empty string here, so only users who went
        // through SetPinAsync are counted.
        cmd.CommandText = "SELECT COUNT(*) FROM offline_users WHERE pin_hash != ''";
        var result = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(result ?? 0) > 0;
    }

    public async Task<bool> ExistsAsync(string userKey)
    {
        await database.InitializeAsync();
        await using var conn = await database.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM offline_users WHERE user_key = $key";
        cmd.Parameters.AddWithValue("$key", userKey);
        var result = await cmd.ExecuteScalarAsync();
        return Convert.ToInt32(result ?? 0) > 0;
    }

    public async Task UpsertProfileAsync(string userKey, TenantInfo tenant, string displayName, string username)
    {
        await database.InitializeAsync();
        await using var conn = await database.OpenAsync();
        // A new row gets the same Unix-millisecond value for both created_at and last_login_at.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var tenantJson = JsonSerializer.Serialize(tenant);

        var cmd = conn.CreateCommand();
        // On an existing key only the tenant, display name and last login change. Username,
        // created_at and the PIN columns keep their stored values, so signing in again never
        // clears a PIN.
        cmd.CommandText = """
            INSERT INTO offline_users(user_key, tenant_json, display_name, username, pin_hash, pin_salt, pin_skipped, created_at, last_login_at)
            VALUES($key, $tenant, $name, $username, '', '', 0, $now, $now)
            ON CONFLICT(user_key) DO UPDATE SET
              tenant_json   = excluded.tenant_json,
              display_name  = excluded.display_name,
              last_login_at = excluded.last_login_at;
            """;
        cmd.Parameters.AddWithValue("$key", userKey);
        cmd.Parameters.AddWithValue("$tenant", tenantJson);
        cmd.Parameters.AddWithValue("$name", displayName);
        cmd.Parameters.AddWithValue("$username", username);
        cmd.Parameters.AddWithValue("$now", now);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<bool> HasPinAsync(string userKey)
    {
        await database.InitializeAsync();
        await using var conn = await database.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT pin_hash FROM offline_users WHERE user_key = $key LIMIT 1";
        cmd.Parameters.AddWithValue("$key", userKey);
        // The as-cast gives null when no row matches, so a missing user and an empty hash both
        // return false.
        var result = await cmd.ExecuteScalarAsync() as string;
        return !string.IsNullOrWhiteSpace(result);
    }

    public async Task<bool> IsPinSetupSkippedAsync(string userKey)
    {
        await database.InitializeAsync();
        await using var conn = await database.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT pin_skipped FROM offline_users WHERE user_key = $key LIMIT 1";
        cmd.Parameters.AddWithValue("$key", userKey);
        var result = await cmd.ExecuteScalarAsync();
        // A missing row gives null, which becomes 0, so unknown users read as not skipped; only
        // the exact value 1 counts.
        return Convert.ToInt32(result ?? 0) == 1;
    }

    public async Task SetPinAsync(string userKey, string pin)
    {
        // A fresh random salt is drawn on every call, so setting the same PIN twice stores
        // different hash and salt values.
        var (hash, salt) = HashPin(pin, userKey);
        await database.InitializeAsync();
        await using var conn = await database.OpenAsync();
        var cmd = conn.CreateCommand();
        // Resetting pin_skipped means a user who skipped setup and later sets a PIN is no longer
        // seen as skipped. If no row has this key, nothing changes.
        cmd.CommandText = "UPDATE offline_users SET pin_hash = $hash, pin_salt = $salt, pin_skipped = 0 WHERE user_key = $key";
        cmd.Parameters.AddWithValue("$key", userKey);
        cmd.Parameters.AddWithValue("$hash", hash);
        cmd.Parameters.AddWithValue("$salt", salt);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task SetPinSkippedAsync(string userKey)
    {
        await database.InitializeAsync();
        await using var conn = await database.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE offline_users SET pin_skipped = 1 WHERE user_key = $key";
        cmd.Parameters.AddWithValue("$key", userKey);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<bool> VerifyPinAsync(string userKey, string pin)
    {
        var user = await GetByKeyAsync(userKey);
        // A user with no stored hash never verifies, whatever PIN is entered.
        if (user is null || string.IsNullOrWhiteSpace(user.PinHash))
            return false;
        return VerifyPin(pin, user.PinHash, user.PinSalt, userKey);
    }

    public async Task UpdateLastLoginAsync(string userKey)
    {
        await database.InitializeAsync();
        await using var conn = await database.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE offline_users SET last_login_at = $now WHERE user_key = $key";
        cmd.Parameters.AddWithValue("$key", userKey);
        cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        await cmd.ExecuteNonQueryAsync();
    }

    private static (string Hash, string Salt) HashPin(string pin, string userKey)
    {
        // Only the 16 random bytes are stored as the salt. The user key's UTF-8 bytes are appended
        // only at derivation time, so VerifyPin must append the same key to reproduce the hash.
        var saltBytes = new byte[16];
        System.Security.Cryptography.RandomNumberGenerator.Fill(saltBytes);
        var combinedSalt = saltBytes.Concat(System.Text.Encoding.UTF8.GetBytes(userKey)).ToArray();
        // VerifyPin must use the same 100,000 iterations, SHA-256 and 32-byte output, or stored
        // hashes will not match.
        using var pbkdf2 = new System.Security.Cryptography.Rfc2898DeriveBytes(
            pin, combinedSalt, 100_000, System.Security.Cryptography.HashAlgorithmName.SHA256);
        return (
            Convert.ToBase64String(pbkdf2.GetBytes(32)),
            Convert.ToBase64String(saltBytes));
    }

    private static bool VerifyPin(string pin, string storedHash, string storedSalt, string userKey)
    {
        // A malformed stored salt makes FromBase64String throw, and any exception here is reported
        // as a failed verification.
        try
        {
            var rawSalt = Convert.FromBase64String(storedSalt);
            var combinedSalt = rawSalt.Concat(System.Text.Encoding.UTF8.GetBytes(userKey)).ToArray();
            using var pbkdf2 = new System.Security.Cryptography.Rfc2898DeriveBytes(
                pin, combinedSalt, 100_000, System.Security.Cryptography.HashAlgorithmName.SHA256);
            var computed = Convert.ToBase64String(pbkdf2.GetBytes(32));
            // Compares the Base64 text of both hashes in constant time. FixedTimeEquals returns
            // false when the lengths differ.
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(computed),
                System.Text.Encoding.UTF8.GetBytes(storedHash));
        }
        catch { return false; }
    }

    private static async Task<List<OfflineUser>> ReadRowsAsync(SqliteCommand cmd)
    {
        var list = new List<OfflineUser>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Column ordinals follow the SELECT lists in GetAllAsync and GetByKeyAsync, so
            // reordering either query means changing these indices. pin_skipped maps to true only
            // for 1, and a null last_login_at stays null.
            list.Add(new OfflineUser(
                UserKey: reader.GetString(0),
                TenantJson: reader.GetString(1),
                DisplayName: reader.GetString(2),
                Username: reader.GetString(3),
                PinHash: reader.GetString(4),
                PinSalt: reader.GetString(5),
                PinSkipped: reader.GetInt32(6) == 1,
                CreatedAt: reader.GetInt64(7),
                LastLoginAt: reader.IsDBNull(8) ? null : reader.GetInt64(8)));
        }
        return list;
    }
}
