/*
 * Keeps a SQLite file of per-user, per-application hourly traffic and first-seen Internet use,
 * grouped by capture session. The constructor opens the file, refuses schema versions above 2 and
 * creates any missing tables, so every other method expects the schema to exist. Save and
 * RecordInternetUses write whole batches in one transaction, while Read and
 * ConsultarResumenPorAplicacion sum stored hours for display. ReadPendingInternetUses and
 * ClaimInternetNotice form a two-step hand-off in which notices are listed first and then marked
 * delivered one by one.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;
namespace ValriRel.History;
/// <summary>Durable per-user traffic accounting with atomic session batches.</summary>
public sealed class HistoryStore : IDisposable {
    /// <summary>
    /// One connection owned for the store's whole lifetime; with pooling off, Dispose releases the
    /// file itself.
    /// </summary>
    private readonly SqliteConnection _connection;
    public HistoryStore(string path) {
        // The parent folder is created first because ReadWriteCreate creates only the file, not
        // its directories.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder {
            DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false, DefaultTimeout = 5 }.ToString());
        try {
            _connection.Open();
            using (var version = _connection.CreateCommand()) {
                version.CommandText = "PRAGMA user_version";
                // A database stamped by a newer schema is rejected before any statement could
                // alter it; versions 0 to 2 go on to the idempotent CREATE IF NOT EXISTS batch.
                if (Convert.ToInt32(version.ExecuteScalar()) > 2)
                    throw new InvalidDataException("El historial pertenece a una versión más reciente de ¡ValriRel!.");
            }
            using (var pragma = _connection.CreateCommand()) {
                pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA foreign_keys=ON;"; pragma.ExecuteNonQuery(); }
            using var transaction = _connection.BeginTransaction();
            using var command = _connection.CreateCommand(); command.Transaction = transaction;
            // Stamping user_version=2 inside the same transaction as the tables means a
            // half-created schema is never marked as current.
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS applications (
                    app_key TEXT PRIMARY KEY, path TEXT NOT NULL, name TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS capture_sessions (
                    id TEXT PRIMARY KEY, started_utc INTEGER NOT NULL, stopped_utc INTEGER,
                    lost_events INTEGER NOT NULL DEFAULT 0, unattributed_events INTEGER NOT NULL DEFAULT 0);
                CREATE TABLE IF NOT EXISTS app_traffic_hourly (
                    session_id TEXT NOT NULL REFERENCES capture_sessions(id), user_sid TEXT NOT NULL,
                    app_key TEXT NOT NULL REFERENCES applications(app_key), hour_utc INTEGER NOT NULL,
                    download_bytes INTEGER NOT NULL CHECK(download_bytes >= 0),
                    upload_bytes INTEGER NOT NULL CHECK(upload_bytes >= 0),
                    PRIMARY KEY(session_id,user_sid,app_key,hour_utc));
                CREATE INDEX IF NOT EXISTS traffic_user_hour ON app_traffic_hourly(user_sid,hour_utc);
                CREATE VIEW IF NOT EXISTS traffic_hourly AS
                    SELECT user_sid,app_key,hour_utc,SUM(download_bytes) download_bytes,SUM(upload_bytes) upload_bytes
                    FROM app_traffic_hourly GROUP BY user_sid,app_key,hour_utc;
                CREATE TABLE IF NOT EXISTS internet_applications (
                    id INTEGER PRIMARY KEY, user_sid TEXT NOT NULL, app_key TEXT NOT NULL,
                    path TEXT NOT NULL, name TEXT NOT NULL, first_seen_utc INTEGER NOT NULL,
                    notice_claimed INTEGER NOT NULL DEFAULT 0 CHECK(notice_claimed IN (0,1)),
                    UNIQUE(user_sid,app_key));
                PRAGMA user_version=2;
            """;
            // If any step above throws, the catch disposes the connection, since no caller will
            // ever hold a half-built store to dispose.
            command.ExecuteNonQuery(); transaction.Commit();
        } catch { _connection.Dispose(); throw; }
    }
    /// <summary>Atomically stores one session snapshot and merges its hourly aggregates.</summary>
    public void Save(string session, DateTimeOffset started, IEnumerable<TrafficRecord> rows,
        long lost = 0, long unattributed = 0, DateTimeOffset? stopped = null) {
        // Everything up to Commit is one unit: a throw leaves the transaction uncommitted, so
        // disposing it rolls back the session row and any rows already written.
        using var transaction = _connection.BeginTransaction();
        // Resending a session keeps its first started_utc, takes the newest stopped_utc and keeps
        // the larger loss counters, so repeated snapshots never lower a count.
        Execute(transaction, """
            INSERT INTO capture_sessions(id,started_utc,stopped_utc,lost_events,unattributed_events) VALUES($id,$start,$stop,$lost,$unknown)
            ON CONFLICT(id) DO UPDATE SET stopped_utc=excluded.stopped_utc,
                lost_events=MAX(lost_events,excluded.lost_events),unattributed_events=MAX(unattributed_events,excluded.unattributed_events)
            """, ("$id", session), ("$start", started.ToUnixTimeSeconds()), ("$stop", stopped?.ToUnixTimeSeconds() ?? (object)DBNull.Value),
             ("$lost", lost), ("$unknown", unattributed));
        // Rows are enumerated inside the open transaction, so an exception from the sequence
        // itself also discards the whole batch.
        foreach (var row in rows) {
            // Each hour must be a whole-hour bucket such as TrafficRecord.Hour yields: 7200
            // passes, 7201 is rejected.
            if (row.HourUtc % 3600 != 0 || row.DownloadBytes < 0 || row.UploadBytes < 0 || string.IsNullOrWhiteSpace(row.AppPath))
                throw new InvalidDataException("Registro de tráfico inválido.");
            // The application row is upserted first so that the foreign key from
            // app_traffic_hourly finds its parent; the newest path and name replace older ones.
            Execute(transaction, """
                INSERT INTO applications(app_key,path,name) VALUES($key,$path,$name)
                ON CONFLICT(app_key) DO UPDATE SET path=excluded.path,name=excluded.name
                """, ("$key", row.AppKey), ("$path", row.AppPath), ("$name", row.AppName));
            // Within one session a key is merged with MAX, not added, so a snapshot of 500 bytes
            // followed by one of 800 stores 800, and replaying either changes nothing.
            Execute(transaction, """
                INSERT INTO app_traffic_hourly(session_id,user_sid,app_key,hour_utc,download_bytes,upload_bytes)
                    VALUES($session,$user,$key,$hour,$down,$up)
                ON CONFLICT(session_id,user_sid,app_key,hour_utc) DO UPDATE SET
                    download_bytes=MAX(download_bytes,excluded.download_bytes),upload_bytes=MAX(upload_bytes,excluded.upload_bytes)
                """, ("$session", session), ("$user", row.UserSid), ("$key", row.AppKey), ("$hour", row.HourUtc),
                 ("$down", row.DownloadBytes), ("$up", row.UploadBytes));
        }
        transaction.Commit();
    }
    /// <summary>Returns display history for one user over the half-open UTC interval [from,to).</summary>
    public HistoryRow[] Read(string user, long from, long to, int limit = CollectorProtocol.MaxRows + 1) {
        // Sums across every session for the same hour and application, so separate captures of one
        // hour add together here.
        using var command = _connection.CreateCommand();
        // Rows come newest hour first and, within an hour, by combined download plus upload
        // descending.
        command.CommandText = """
            SELECT h.hour_utc,a.name,a.path,SUM(h.download_bytes),SUM(h.upload_bytes)
            FROM app_traffic_hourly h JOIN applications a ON a.app_key=h.app_key
            WHERE h.user_sid=$user AND h.hour_utc >= $from AND h.hour_utc < $to
            GROUP BY h.hour_utc,h.app_key ORDER BY h.hour_utc DESC,SUM(h.download_bytes)+SUM(h.upload_bytes) DESC LIMIT $limit
            """;
        command.Parameters.AddWithValue("$user", user); command.Parameters.AddWithValue("$from", from);
        // Limit is clamped into 1 to MaxRows+1, so 0 becomes 1 and a larger value returns at most
        // one row beyond MaxRows.
        command.Parameters.AddWithValue("$to", to); command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, CollectorProtocol.MaxRows + 1));
        using var reader = command.ExecuteReader(); var result = new List<HistoryRow>();
        while (reader.Read()) result.Add(new HistoryRow(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetInt64(3), reader.GetInt64(4)));
        return result.ToArray();
    }

    /// <summary>Consolida el historial de tráfico de un usuario sólo dentro del intervalo UTC [desde, hasta).</summary>
    public ResumenAplicacion[] ConsultarResumenPorAplicacion(string usuario, long desde, long hasta, int limite = CollectorProtocol.MaxRows + 1) {
        using var comando = _connection.CreateCommand();
        // Unlike Read, hours are collapsed, giving one row per application over the whole
        // interval; app_key breaks ties so equal totals come back in a stable order.
        comando.CommandText = """
            SELECT aplicaciones.name,aplicaciones.path,SUM(trafico.download_bytes),SUM(trafico.upload_bytes)
            FROM app_traffic_hourly trafico JOIN applications aplicaciones ON aplicaciones.app_key=trafico.app_key
            WHERE trafico.user_sid=$usuario AND trafico.hour_utc >= $desde AND trafico.hour_utc < $hasta
            GROUP BY trafico.app_key
            ORDER BY SUM(trafico.download_bytes)+SUM(trafico.upload_bytes) DESC,trafico.app_key ASC
            LIMIT $limite
            """;
        comando.Parameters.AddWithValue("$usuario", usuario);
        comando.Parameters.AddWithValue("$desde", desde);
        comando.Parameters.AddWithValue("$hasta", hasta);
        // Uses the same clamp as Read, so 0 or a negative limit still yields one row.
        comando.Parameters.AddWithValue("$limite", Math.Clamp(limite, 1, CollectorProtocol.MaxRows + 1));
        using var lector = comando.ExecuteReader();
        var resultados = new List<ResumenAplicacion>();
        while (lector.Read()) resultados.Add(new ResumenAplicacion(
            lector.GetString(0), lector.GetString(1), lector.GetInt64(2), lector.GetInt64(3)));
        return resultados.ToArray();
    }
    /// <summary>Registra, una sola vez por usuario y aplicación, una observación de conectividad.</summary>
    public void RecordInternetUses(IEnumerable<InternetObservation> observations) {
        ArgumentNullException.ThrowIfNull(observations);
        // One transaction covers the batch: a single invalid item throws before Commit and none of
        // the batch is kept.
        using var transaction = _connection.BeginTransaction();
        using var command = _connection.CreateCommand(); command.Transaction = transaction;
        // DO NOTHING keeps the first stored observation per user and application, even if a later
        // call reports an earlier first_seen_utc.
        command.CommandText = """
            INSERT INTO internet_applications(user_sid,app_key,path,name,first_seen_utc)
                VALUES($user,$key,$path,$name,$seen)
            ON CONFLICT(user_sid,app_key) DO NOTHING
            """;
        // Parameters are created once and only their values change per item, so the single command
        // is reused for the whole batch.
        var user = command.Parameters.Add("$user", SqliteType.Text); var key = command.Parameters.Add("$key", SqliteType.Text);
        var path = command.Parameters.Add("$path", SqliteType.Text); var name = command.Parameters.Add("$name", SqliteType.Text);
        var seen = command.Parameters.Add("$seen", SqliteType.Integer);
        foreach (var item in observations) {
            if (item is null || string.IsNullOrWhiteSpace(item.UserSid) || string.IsNullOrWhiteSpace(item.AppPath)
                || string.IsNullOrWhiteSpace(item.Application) || item.FirstSeenUtc < 0) throw new InvalidDataException("Registro de primer uso de Internet inválido.");
            // The key is the upper-cased path, the same form TrafficRecord.AppKey uses, so paths
            // differing only in letter case count as one application.
            user.Value = item.UserSid; key.Value = item.AppPath.ToUpperInvariant(); path.Value = item.AppPath;
            name.Value = item.Application; seen.Value = item.FirstSeenUtc; command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>Lee notificaciones todavía no entregadas del usuario, en orden estable y acotado a 32.</summary>
    public InternetNotice[] ReadPendingInternetUses(string user, int limit = CollectorProtocol.MaxNotices) {
        // Reading does not claim; a notice stays pending and keeps reappearing until
        // ClaimInternetNotice marks it.
        using var command = _connection.CreateCommand();
        // Ordering by first_seen_utc then id keeps repeated reads in the same order when two
        // notices share a timestamp.
        command.CommandText = """
            SELECT id,name,path,first_seen_utc FROM internet_applications
            WHERE user_sid=$user AND notice_claimed=0
            ORDER BY first_seen_utc,id LIMIT $limit
            """;
        // The limit is clamped to 1 through MaxNotices, the same pattern as the history reads.
        command.Parameters.AddWithValue("$user", user); command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, CollectorProtocol.MaxNotices));
        using var reader = command.ExecuteReader(); var result = new List<InternetNotice>();
        while (reader.Read()) result.Add(new InternetNotice(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetInt64(3)));
        return result.ToArray();
    }
    /// <summary>Reclama monotónicamente una notificación; repetir el mismo reclamo no tiene efecto.</summary>
    public bool ClaimInternetNotice(string user, long id) {
        using var command = _connection.CreateCommand();
        // Matching on user_sid means one user cannot claim another user's notice by id.
        command.CommandText = """
            UPDATE internet_applications SET notice_claimed=1
            WHERE id=$id AND user_sid=$user AND notice_claimed=0
            """;
        command.Parameters.AddWithValue("$id", id); command.Parameters.AddWithValue("$user", user);
        // True only for the call that flips the flag; an unknown id, another user's id or an
        // already claimed notice affects zero rows and returns false.
        return command.ExecuteNonQuery() == 1;
    }
    /// <summary>Runs SQLite's own integrity check for supportability diagnostics.</summary>
    public string IntegrityCheck() {
        using var command = _connection.CreateCommand(); command.CommandText = "PRAGMA integrity_check";
        return (string)command.ExecuteScalar()!;
    }
    public void Dispose() => _connection.Dispose();
    /// <summary>
    /// Builds a fresh command bound to the caller's transaction for each statement, adding each
    /// named value as given.
    /// </summary>
    private void Execute(SqliteTransaction transaction, string sql, params (string Name, object Value)[] parameters) {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction; command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }
}
/// <summary>
/// One hourly traffic total for a user and application, as passed to Save, with HourUtc in Unix
/// seconds.
/// </summary>
public sealed record TrafficRecord(string UserSid, string AppPath, string AppName, long HourUtc, long DownloadBytes, long UploadBytes) {
    /// <summary>Truncates a UTC instant to its enclosing historical hour bucket.</summary>
    public static long Hour(DateTimeOffset time) => time.ToUnixTimeSeconds() / 3600 * 3600;
    public string AppKey => AppPath.ToUpperInvariant();
}
/// <summary>
/// One row of Read output, with byte counts already summed across sessions.
/// </summary>
public sealed record HistoryRow(long HourUtc, string Application, string AppPath, long DownloadBytes, long UploadBytes);
