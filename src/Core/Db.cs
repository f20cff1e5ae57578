using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Microsoft.Data.Sqlite;

namespace Evergreen.Core;

/// Everything Evergreen remembers between runs lives in one SQLite file: the scan cache, the
/// app's history, and the rules that say which updates to hold back. Guarded by a lock so the
/// scan worker and the UI thread can share the one connection.
public sealed class Db : IDisposable
{
    /// <summary>
    /// The one connection used by every instance method; it is opened in the constructor and closed
    /// only by Dispose.
    /// </summary>
    readonly SqliteConnection _c;
    /// <summary>
    /// Cmd does not take this lock, so every method that builds and runs a command holds it for as
    /// long as the command and its reader live.
    /// </summary>
    readonly object _gate = new();

    public Db()
    {
        // The folder has to exist before SQLite can create the file inside it.
        Paths.EnsureDataDir();
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
        _c.Open();
        // WAL lets reads run while a write is in progress, and busy_timeout makes a statement wait
        // up to 5000 ms for a lock held elsewhere before it fails.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
        // IF NOT EXISTS lets this run on every start; it creates missing tables but leaves the
        // columns of an existing table as they are.
        Exec("""
            CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS rules (id TEXT PRIMARY KEY, kind TEXT NOT NULL, version TEXT NOT NULL DEFAULT '', name TEXT NOT NULL DEFAULT '', created INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS history (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, package_id TEXT NOT NULL, name TEXT NOT NULL, source TEXT NOT NULL DEFAULT '',
                from_version TEXT NOT NULL DEFAULT '', to_version TEXT NOT NULL DEFAULT '', kind TEXT NOT NULL DEFAULT 'update', result TEXT NOT NULL, message TEXT NOT NULL DEFAULT '',
                code INTEGER NOT NULL DEFAULT 0, installer_code INTEGER NOT NULL DEFAULT 0, elevated INTEGER NOT NULL DEFAULT 0, auto INTEGER NOT NULL DEFAULT 0);
            CREATE INDEX IF NOT EXISTS history_ts ON history (ts);
            """);
    }

    public void Dispose() => _c.Dispose();

    /// The database file's size on disk.
    public static long FileSize()
    {
        // A missing or unreadable file counts as size 0 instead of throwing.
        try { return new FileInfo(Paths.DbFile).Length; }
        catch { return 0; }
    }

    /// <summary>
    /// Null values are bound as DBNull.Value so they reach SQLite as NULL.
    /// </summary>
    SqliteCommand Cmd(string sql, params (string, object?)[] args)
    {
        var c = _c.CreateCommand();
        c.CommandText = sql;
        foreach (var (name, value) in args) c.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return c;
    }

    void Exec(string sql, params (string, object?)[] args)
    {
        lock (_gate) { using var c = Cmd(sql, args); c.ExecuteNonQuery(); }
    }

    // --- Settings, rules and the scan cache are single rows of JSON, because they are read and
    //     written whole; only the audit log is a real table.

    public void SetState<T>(string key, T value) => Exec(
        "INSERT INTO state (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
        ("@k", key), ("@v", System.Text.Json.JsonSerializer.Serialize(value)));

    /// <summary>
    /// Returns null both when the key has no row and when its JSON cannot be read as T, so callers
    /// cannot tell the two cases apart.
    /// </summary>
    public T? GetState<T>(string key) where T : class
    {
        lock (_gate)
        {
            using var c = Cmd("SELECT value FROM state WHERE key = @k", ("@k", key));
            // ExecuteScalar gives null when no row matches, which fails the string pattern and
            // returns null.
            if (c.ExecuteScalar() is not string json) return null;
            try { return System.Text.Json.JsonSerializer.Deserialize<T>(json); }
            catch { return null; }
        }
    }

    /// <summary>
    /// A missing or unreadable settings row yields a default Settings, and nothing is written until
    /// SaveSettings is called.
    /// </summary>
    public Settings LoadSettings() => GetState<Settings>("settings") ?? new();
    public void SaveSettings(Settings s) => SetState("settings", s);

    // --- Rules.

    public List<Rule> Rules()
    {
        var list = new List<Rule>();
        lock (_gate)
        {
            // Sorted by name without regard to case, so "alpha" comes before "Beta".
            using var c = Cmd("SELECT id, kind, version, name, created FROM rules ORDER BY name COLLATE NOCASE");
            using var r = c.ExecuteReader();
            while (r.Read())
                list.Add(new Rule { Id = r.GetString(0), Kind = r.GetString(1), Version = r.GetString(2), Name = r.GetString(3), Created = r.GetInt64(4) });
        }
        return list;
    }

    /// <summary>
    /// An upsert keyed on id: saving an existing id replaces every other column, including created.
    /// </summary>
    public void SetRule(Rule rule) => Exec(
        """
        INSERT INTO rules (id, kind, version, name, created) VALUES (@id, @kind, @version, @name, @created)
            ON CONFLICT(id) DO UPDATE SET kind = excluded.kind, version = excluded.version, name = excluded.name, created = excluded.created
        """,
        ("@id", rule.Id), ("@kind", rule.Kind), ("@version", rule.Version), ("@name", rule.Name), ("@created", rule.Created));

    /// <summary>
    /// Deleting an id that has no row does nothing.
    /// </summary>
    public void RemoveRule(string id) => Exec("DELETE FROM rules WHERE id = @id", ("@id", id));

    // --- History, the audit log.

    public void AddHistory(HistoryRow h) => Exec(
        """
        INSERT INTO history (ts, package_id, name, source, from_version, to_version, kind, result, message, code, installer_code, elevated, auto)
            VALUES (@ts, @pid, @name, @source, @from, @to, @kind, @result, @message, @code, @icode, @elevated, @auto)
        """,
        ("@ts", h.Ts), ("@pid", h.PackageId), ("@name", h.Name), ("@source", h.Source),
        ("@from", h.FromVersion), ("@to", h.ToVersion), ("@kind", h.Kind), ("@result", h.Result),
        ("@message", h.Message), ("@code", h.Code), ("@icode", h.InstallerCode), ("@elevated", h.Elevated ? 1 : 0), ("@auto", h.Auto ? 1 : 0));

    /// <summary>
    /// Both bounds are inclusive and the rows come newest first; rows with the same ts are ordered
    /// by id descending, so the later insert is listed first.
    /// </summary>
    public List<HistoryRow> History(long from, long to)
    {
        var list = new List<HistoryRow>();
        lock (_gate)
        {
            using var c = Cmd("SELECT id, ts, package_id, name, source, from_version, to_version, kind, result, message, code, installer_code, elevated, auto FROM history WHERE ts >= @from AND ts <= @to ORDER BY ts DESC, id DESC", ("@from", from), ("@to", to));
            using var r = c.ExecuteReader();
            while (r.Read())
                list.Add(new HistoryRow
                {
                    Id = r.GetInt64(0), Ts = r.GetInt64(1), PackageId = r.GetString(2), Name = r.GetString(3), Source = r.GetString(4),
                    FromVersion = r.GetString(5), ToVersion = r.GetString(6), Kind = r.GetString(7), Result = r.GetString(8),
                    Message = r.GetString(9), Code = r.GetInt32(10), InstallerCode = r.GetInt64(11), Elevated = r.GetInt64(12) != 0, Auto = r.GetInt64(13) != 0,
                });
        }
        return list;
    }

    /// Whether this exact package/version pair has already auto-failed, so auto-update never retries one that failed.
    public bool AutoFailedBefore(string packageId, string toVersion)
    {
        lock (_gate)
        {
            using var c = Cmd("SELECT count(*) FROM history WHERE package_id = @pid AND to_version = @to AND auto = 1 AND result = 'failed'",
                ("@pid", packageId), ("@to", toVersion));
            // count(*) comes back as a long; a failed manual update or a successful automatic one
            // does not count, and only a row with auto = 1 and result 'failed' makes this true.
            return (long)(c.ExecuteScalar() ?? 0L) > 0;
        }
    }
}
