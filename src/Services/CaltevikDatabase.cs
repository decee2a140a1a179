/*
 * Owns the local SQLite database file: OpenAsync hands out new open connections in WAL mode, and
 * InitializeAsync creates the schema for the key-value store, the two change queues and the
 * offline user records. Initialization completes at most once per instance, guarded by a flag
 * checked both before and after taking a semaphore, so concurrent callers wait and only one runs
 * the statements. After the tables exist, each queue table lacking a user_key column is rebuilt
 * with one; a table just created here already has it, so only a table that existed without it
 * changes.
 */
using Microsoft.Data.Sqlite;

namespace RalbeTec.Services;

public sealed class CaltevikDatabase
{
    private readonly SemaphoreSlim _initLock = new(1, 1);
    /// <summary>
    /// Set only after every statement and migration has succeeded, so a failure leaves it false and
    /// the next call retries the whole sequence, which the IF NOT EXISTS clauses and column checks
    /// allow.
    /// </summary>
    private bool _initialized;

    public async Task InitializeAsync()
    {
        // Fast path that skips the semaphore once initialization has completed.
        if (_initialized)
        {
            return;
        }

        await _initLock.WaitAsync();
        try
        {
            // Checked again under the lock because another caller may have finished initializing
            // while this one was waiting.
            if (_initialized)
            {
                return;
            }

            // The folders must exist before SQLite can create the database file at DatabasePath on
            // the first open.
            AppPaths.EnsureCreated();

            await using var connection = await OpenAsync();
            // IF NOT EXISTS leaves an existing table as it is, even if its columns differ from
            // these definitions, which is why the queue migrations follow. Both queue tables are
            // keyed on the pair of user_key and change_key, and kv on bucket and key.
            var schemaStatements = new[]
            {
                """
                CREATE TABLE IF NOT EXISTS kv (
                    bucket TEXT NOT NULL,
                    key TEXT NOT NULL,
                    value TEXT NOT NULL,
                    updatedAt INTEGER NOT NULL,
                    PRIMARY KEY(bucket, key)
                );
                """,
                """
                CREATE TABLE IF NOT EXISTS mark_queue (
                    user_key TEXT NOT NULL DEFAULT '',
                    change_key TEXT NOT NULL,
                    scope_key TEXT NOT NULL,
                    scope_json TEXT NOT NULL,
                    student_id TEXT NOT NULL,
                    raw_mark TEXT NOT NULL,
                    out_of REAL NOT NULL,
                    updatedAt INTEGER NOT NULL,
                    PRIMARY KEY(user_key, change_key)
                );
                """,
                """
                CREATE TABLE IF NOT EXISTS attendance_queue (
                    user_key TEXT NOT NULL DEFAULT '',
                    change_key TEXT NOT NULL,
                    scope_key TEXT NOT NULL,
                    scope_json TEXT NOT NULL,
                    student_adm TEXT NOT NULL,
                    status TEXT NOT NULL,
                    remark TEXT NOT NULL,
                    updatedAt INTEGER NOT NULL,
                    PRIMARY KEY(user_key, change_key)
                );
                """,
                """
                CREATE TABLE IF NOT EXISTS offline_users (
                    user_key TEXT PRIMARY KEY,
                    tenant_json TEXT NOT NULL,
                    display_name TEXT NOT NULL,
                    username TEXT NOT NULL,
                    pin_hash TEXT NOT NULL DEFAULT '',
                    pin_salt TEXT NOT NULL DEFAULT '',
                    pin_skipped INTEGER NOT NULL DEFAULT 0,
                    created_at INTEGER NOT NULL,
                    last_login_at INTEGER
                );
                """,
            };

            // Each statement runs as its own command, in array order.
            foreach (var sql in schemaStatements)
            {
                await using var command = connection.CreateCommand();
                command.CommandText = sql;
                await command.ExecuteNonQueryAsync();
            }

            // Migrate: add user_key column to queue tables if not already present
            await MigrateMarkQueueAsync(connection);
            await MigrateAttendanceQueueAsync(connection);

            _initialized = true;
        }
        finally
        {
            _initLock.Release();
        }
    }

    /// <summary>
    /// Returns a new, already-open connection on every call; the caller owns it and must dispose
    /// it. It creates no folders and no tables.
    /// </summary>
    public async Task<SqliteConnection> OpenAsync()
    {
        var connection = new SqliteConnection($"Data Source={AppPaths.DatabasePath}");
        await connection.OpenAsync();

        await using var pragma = connection.CreateCommand();
        pragma.CommandText = "PRAGMA journal_mode=WAL;";
        await pragma.ExecuteNonQueryAsync();

        return connection;
    }

    // ── migrations ────────────────────────────────────────────────────────────

    private static async Task MigrateMarkQueueAsync(SqliteConnection conn)
    {
        // Once the column exists the rebuild is skipped, so the migration changes a table at most
        // once.
        if (await ColumnExistsAsync(conn, "mark_queue", "user_key"))
        {
            return;
        }

        // Recreate mark_queue with user_key + new PK
        string[] stmts =
        [
            """
            CREATE TABLE mark_queue_v2 (
                user_key TEXT NOT NULL DEFAULT '',
                change_key TEXT NOT NULL,
                scope_key TEXT NOT NULL,
                scope_json TEXT NOT NULL,
                student_id TEXT NOT NULL,
                raw_mark TEXT NOT NULL,
                out_of REAL NOT NULL,
                updatedAt INTEGER NOT NULL,
                PRIMARY KEY(user_key, change_key)
            );
            """,
            """
            INSERT INTO mark_queue_v2
                SELECT '', change_key, scope_key, scope_json, student_id, raw_mark, out_of, updatedAt
                FROM mark_queue;
            """,
            "DROP TABLE mark_queue;",
            "ALTER TABLE mark_queue_v2 RENAME TO mark_queue;",
        ];

        // Order matters: rows are copied before the old table is dropped, and the rename comes
        // last so the final name matches the one InitializeAsync creates. Every copied row gets
        // user_key '', so all older entries share that one key. The steps run in one transaction,
        // so a failure or a stop partway leaves the old table as it was.
        await using var tx = conn.BeginTransaction();
        foreach (var sql in stmts)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            await cmd.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
    }

    private static async Task MigrateAttendanceQueueAsync(SqliteConnection conn)
    {
        if (await ColumnExistsAsync(conn, "attendance_queue", "user_key"))
        {
            return;
        }

        // Same reshaping as mark_queue, in one transaction too: copy into a _v2 table with
        // user_key set to '', drop the old table, then rename.
        string[] stmts =
        [
            """
            CREATE TABLE attendance_queue_v2 (
                user_key TEXT NOT NULL DEFAULT '',
                change_key TEXT NOT NULL,
                scope_key TEXT NOT NULL,
                scope_json TEXT NOT NULL,
                student_adm TEXT NOT NULL,
                status TEXT NOT NULL,
                remark TEXT NOT NULL,
                updatedAt INTEGER NOT NULL,
                PRIMARY KEY(user_key, change_key)
            );
            """,
            """
            INSERT INTO attendance_queue_v2
                SELECT '', change_key, scope_key, scope_json, student_adm, status, remark, updatedAt
                FROM attendance_queue;
            """,
            "DROP TABLE attendance_queue;",
            "ALTER TABLE attendance_queue_v2 RENAME TO attendance_queue;",
        ];

        await using var tx = conn.BeginTransaction();
        foreach (var sql in stmts)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            await cmd.ExecuteNonQueryAsync();
        }

        await tx.CommitAsync();
    }

    private static async Task<bool> ColumnExistsAsync(SqliteConnection conn, string table, string column)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info({table})";
        await using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
