/*
 * Stores string values in the SQLite table kv, keyed by the pair of bucket and key. Each call runs
 * the database's InitializeAsync first and then opens its own connection.
 */
using Microsoft.Data.Sqlite;

namespace RalbeTec.Services;

public sealed class KeyValueRepository
{
    private readonly CaltevikDatabase _database;

    public KeyValueRepository(CaltevikDatabase database)
    {
        _database = database;
    }

    public async Task<string?> GetAsync(string bucket, string key)
    {
        await _database.InitializeAsync();
        await using var conn = await _database.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT value FROM kv WHERE bucket = $bucket AND key = $key LIMIT 1";
        cmd.Parameters.AddWithValue("$bucket", bucket);
        cmd.Parameters.AddWithValue("$key", key);
        // Returns null when no row matches, and the as-cast also gives null if the stored value is
        // not text.
        var result = await cmd.ExecuteScalarAsync();
        return result as string;
    }

    public async Task SetAsync(string bucket, string key, string value)
    {
        await _database.InitializeAsync();
        await using var conn = await _database.OpenAsync();
        var cmd = conn.CreateCommand();
        // ON CONFLICT(bucket, key) makes this an upsert, which SQLite accepts only if a unique
        // index or key covers those two columns. updatedAt holds UTC Unix milliseconds.
        cmd.CommandText = """
INSERT INTO kv(bucket, key, value, updatedAt)
VALUES($bucket, $key, $value, $updatedAt)
ON CONFLICT(bucket, key) DO UPDATE SET
  value = excluded.value,
  updatedAt = excluded.updatedAt;
""";
        cmd.Parameters.AddWithValue("$bucket", bucket);
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$value", value);
        cmd.Parameters.AddWithValue("$updatedAt", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task RemoveAsync(string bucket, string key)
    {
        await _database.InitializeAsync();
        await using var conn = await _database.OpenAsync();
        var cmd = conn.CreateCommand();
        // Deleting a pair that does not exist affects no rows and raises no error.
        cmd.CommandText = "DELETE FROM kv WHERE bucket = $bucket AND key = $key";
        cmd.Parameters.AddWithValue("$bucket", bucket);
        cmd.Parameters.AddWithValue("$key", key);
        await cmd.ExecuteNonQueryAsync();
    }
}
