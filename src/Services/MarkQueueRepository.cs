/*
 * Keeps a per-user queue of pending mark changes in the mark_queue SQLite table and reads it back
 * as QueuedMarkChange records. Each public method first awaits the database's InitializeAsync,
 * then opens its own connection, runs one parameterized command and disposes the connection when
 * the method ends. Rows are identified by user_key plus change_key, and the scope is stored twice:
 * scope_key for filtering and deleting, scope_json for rebuilding the MarksScope on read. Both
 * readers hand their command to ReadRowsAsync, which maps columns by position.
 */
using System.Text.Json;
using RalbeTec.Models;
using Microsoft.Data.Sqlite;

namespace RalbeTec.Services;

/// <summary>
/// Owns the mark_queue SQLite table.
/// </summary>
public sealed class MarkQueueRepository
{
    private readonly CaltevikDatabase _database;

    public MarkQueueRepository(CaltevikDatabase database) => _database = database;

    /// <summary>
    /// Returns every queued change for one user, oldest updatedAt first, so the queue comes back in
    /// the order changes were last touched.
    /// </summary>
    public async Task<List<QueuedMarkChange>> GetAllAsync(string userKey)
    {
        await _database.InitializeAsync();
        await using var conn = await _database.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT scope_json, student_id, raw_mark, out_of, updatedAt " +
            "FROM mark_queue WHERE user_key = $uk ORDER BY updatedAt ASC";
        cmd.Parameters.AddWithValue("$uk", userKey);
        return await ReadRowsAsync(cmd);
    }

    /// <summary>
    /// Same ordering as GetAllAsync but filtered on the stored scope_key, so only rows written with
    /// an equal ScopeKey match.
    /// </summary>
    public async Task<List<QueuedMarkChange>> GetScopeAsync(MarksScope scope, string userKey)
    {
        await _database.InitializeAsync();
        await using var conn = await _database.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT scope_json, student_id, raw_mark, out_of, updatedAt " +
            "FROM mark_queue WHERE user_key = $uk AND scope_key = $scope ORDER BY updatedAt ASC";
        cmd.Parameters.AddWithValue("$uk", userKey);
        cmd.Parameters.AddWithValue("$scope", scope.ScopeKey);
        return await ReadRowsAsync(cmd);
    }

    /// <summary>
    /// The ON CONFLICT target on (user_key, change_key) means a repeat change for the same key
    /// overwrites the earlier row in place. The queue therefore holds one row per user and change
    /// key, carrying the newest values and timestamp.
    /// </summary>
    public async Task UpsertAsync(QueuedMarkChange change, string userKey)
    {
        await _database.InitializeAsync();
        await using var conn = await _database.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText =
            "INSERT INTO mark_queue(user_key, change_key, scope_key, scope_json, student_id, raw_mark, out_of, updatedAt)\r\n" +
            "VALUES($uk, $change_key, $scope_key, $scope_json, $student_id, $raw_mark, $out_of, $updatedAt)\r\n" +
            "ON CONFLICT(user_key, change_key) DO UPDATE SET\r\n" +
            "  scope_key  = excluded.scope_key,\r\n" +
            "  scope_json = excluded.scope_json,\r\n" +
            "  student_id = excluded.student_id,\r\n" +
            "  raw_mark   = excluded.raw_mark,\r\n" +
            "  out_of     = excluded.out_of,\r\n" +
            "  updatedAt  = excluded.updatedAt;";
        cmd.Parameters.AddWithValue("$uk", userKey);
        cmd.Parameters.AddWithValue("$change_key", change.ChangeKey);
        cmd.Parameters.AddWithValue("$scope_key", change.Scope.ScopeKey);
        // The whole scope is stored as JSON so ReadRowsAsync can rebuild it without a separate
        // scope table.
        cmd.Parameters.AddWithValue("$scope_json", JsonSerializer.Serialize(change.Scope));
        cmd.Parameters.AddWithValue("$student_id", change.StudentId);
        cmd.Parameters.AddWithValue("$raw_mark", change.RawMark);
        cmd.Parameters.AddWithValue("$out_of", change.OutOf);
        cmd.Parameters.AddWithValue("$updatedAt", change.UpdatedAt);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task RemoveAsync(MarksScope scope, string studentId, string userKey)
    {
        await _database.InitializeAsync();
        await using var conn = await _database.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM mark_queue WHERE user_key = $uk AND change_key = $change_key";
        cmd.Parameters.AddWithValue("$uk", userKey);
        // Rebuilds the change key as ScopeKey + "|" + studentId, so this only deletes rows whose
        // stored ChangeKey has exactly that form. For example, ScopeKey "A" and student "42"
        // target change_key "A|42".
        cmd.Parameters.AddWithValue("$change_key", scope.ScopeKey + "|" + studentId);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task ClearScopeAsync(MarksScope scope, string userKey)
    {
        await _database.InitializeAsync();
        await using var conn = await _database.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM mark_queue WHERE user_key = $uk AND scope_key = $scope";
        cmd.Parameters.AddWithValue("$uk", userKey);
        cmd.Parameters.AddWithValue("$scope", scope.ScopeKey);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Rewrites out_of on every queued row of the scope at once and stamps all of them with the
    /// current Unix time in milliseconds. That moves them after older rows in the ORDER BY
    /// updatedAt reads.
    /// </summary>
    public async Task UpdateScopeOutOfAsync(MarksScope scope, double outOf, string userKey)
    {
        await _database.InitializeAsync();
        await using var conn = await _database.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText =
            "UPDATE mark_queue\r\n" +
            "SET out_of    = $out_of,\r\n" +
            "    updatedAt = $updatedAt\r\n" +
            "WHERE user_key = $uk AND scope_key = $scope;";
        cmd.Parameters.AddWithValue("$out_of", outOf);
        cmd.Parameters.AddWithValue("$updatedAt", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        cmd.Parameters.AddWithValue("$uk", userKey);
        cmd.Parameters.AddWithValue("$scope", scope.ScopeKey);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Returns pending-count per student_id.</summary>
    public async Task<Dictionary<string, int>> GetPendingCountsByStudentAsync(string userKey)
    {
        await _database.InitializeAsync();
        await using var conn = await _database.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT student_id, COUNT(*) FROM mark_queue WHERE user_key = $uk GROUP BY student_id";
        cmd.Parameters.AddWithValue("$uk", userKey);
        // Counts are grouped by student_id across all scopes of the user. A student with nothing
        // queued has no key at all rather than a zero entry.
        var result = new Dictionary<string, int>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            result[reader.GetString(0)] = reader.GetInt32(1);
        return result;
    }

    public async Task<int> CountAsync(string userKey)
    {
        await _database.InitializeAsync();
        await using var conn = await _database.OpenAsync();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM mark_queue WHERE user_key = $uk";
        cmd.Parameters.AddWithValue("$uk", userKey);
        // ExecuteScalarAsync returns the first column of the first row, here the COUNT(*) value.
        var c = await cmd.ExecuteScalarAsync();
        // The ?? 0 turns a null scalar into zero before Convert.ToInt32 narrows the value to an
        // int.
        return Convert.ToInt32(c ?? 0);
    }

    /// <summary>
    /// Reads columns by index 0 to 4, so a caller's SELECT must list scope_json, student_id,
    /// raw_mark, out_of, updatedAt in that order.
    /// </summary>
    private static async Task<List<QueuedMarkChange>> ReadRowsAsync(SqliteCommand cmd)
    {
        var list = new List<QueuedMarkChange>();
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            var scopeJson = reader.GetString(0);
            var scope = JsonSerializer.Deserialize<MarksScope>(scopeJson);
            // A row whose scope_json deserializes to null is skipped, not deleted. It still counts
            // in CountAsync and GetPendingCountsByStudentAsync.
            if (scope == null) continue;
            list.Add(new QueuedMarkChange(
                scope,
                reader.GetString(1),
                reader.GetString(2),
                reader.GetDouble(3),
                reader.GetInt64(4)));
        }
        return list;
    }
}
