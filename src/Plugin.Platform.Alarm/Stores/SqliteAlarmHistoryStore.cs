/*
 * Keeps a rolling history of alarm states in the alarm_history table of history.db, storing each
 * alarm version as a JSON payload keyed by alarm id plus update time. The constructor creates the
 * schema and imports a legacy history.json. Append writes a row and, every 512 appends, trims the
 * table to the newest maxCount rows by updated time; TrimToCount runs the same trim on demand.
 * Query filters on occurrence time and skips payloads that no longer deserialize. All database
 * access is serialized by _gate.
 */
using System.Collections.Concurrent;
using System.IO;
using Newtonsoft.Json;
using Plugin.Platform.Alarm.Services;
using SDM.Core.Abstractions;
using SDM.Core.Models;
using SDM.Core.Storage;
using SDM.Plugin.SDK.Registration;
using System.Data.SQLite;

namespace Plugin.Platform.Alarm.Stores;

/// <summary>
/// 报警历史存储（替换 JSON）。
/// 同一报警每次变更追加一行，行 id = <c>alarmId_updatedTicks</c>；
/// 滚动保留最近 N 条（按 updated 倒序）。
/// </summary>
[Singleton]
internal sealed class SqliteAlarmHistoryStore
{
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

    /// <summary>
    /// 裁剪节流：不再每条 Append 都全表裁剪。
    /// 每累积 <see cref="TrimEveryNAppends"/> 条触发一次，保持"最多保留约 maxCount"的粗粒度近似
    /// （行上限 = maxCount + TrimEveryNAppends）。
    /// </summary>
    private const int TrimEveryNAppends = 512;

    private readonly ILogService _logger;
    private readonly string _connectionString;
    /// <summary>
    /// Counted only in memory, so each new instance starts from zero and its first trim waits for
    /// another 512 appends; it is read and written only under _gate.
    /// </summary>
    private int _appendsSinceTrim;
    private readonly object _gate = new();

    public SqliteAlarmHistoryStore(IStoragePathService storagePathService, ILogService logger)
    {
        _logger = logger;

        var path = storagePathService.GetHistoryPath("history.db");
        SqliteStore.EnsureParentDirectory(path);
        _connectionString = SqliteStore.ConnectionString(path);

        EnsureSchema();

        // 兼容导入：<history>/Alarm/history.json → SQLite（幂等：导入后归档为 .imported）
        var legacyPath = storagePathService.GetHistoryPath("Alarm", "history.json");
        ImportLegacyJson(legacyPath);
    }

    public void Append(SDM.Core.Models.Alarm alarm, int maxCount)
    {
        // The id, both times and the payload are all taken from this returned snapshot.
        var snapshot = AlarmSnapshotCloner.Clone(alarm);
        lock (_gate)
        {
            try
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText =
                    "INSERT OR REPLACE INTO alarm_history(id, occurred, updated, payload) VALUES(@id, @occurred, @updated, @payload)";
                // The id is 32 hex digits, an underscore, then UpdatedTime ticks. Each change of
                // the same alarm therefore gets its own row, while writing the same version again
                // replaces the earlier row instead of adding one.
                cmd.Parameters.AddWithValue("@id", snapshot.Id.ToString("N") + "_" +
                                                   snapshot.UpdatedTime.Ticks.ToString());
                cmd.Parameters.AddWithValue("@occurred", Format(snapshot.OccurredTime));
                cmd.Parameters.AddWithValue("@updated", Format(snapshot.UpdatedTime));
                cmd.Parameters.AddWithValue("@payload", JsonConvert.SerializeObject(snapshot));
                cmd.ExecuteNonQuery();

                // 按 N 条节流触发裁剪
                if (++_appendsSinceTrim >= TrimEveryNAppends)
                {
                    _appendsSinceTrim = 0;
                    TrimLocked(conn, maxCount);
                }
            }
            catch (SQLiteException ex)
            {
                _logger.Error("[AlarmHistoryStore] 写入失败: " + ex.Message);
            }
        }
    }

    public IReadOnlyList<SDM.Core.Models.Alarm> Query(DateTime from, DateTime to, int maxCount = 1000)
    {
        var results = new List<SDM.Core.Models.Alarm>();
        lock (_gate)
        {
            try
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                // The query filters by when the alarm occurred but ranks by when it was last
                // updated, so the limit keeps the most recently changed versions inside the
                // occurrence window. The range test compares the fixed-format time text.
                cmd.CommandText = "SELECT payload FROM alarm_history WHERE occurred >= @from AND occurred <= @to ORDER BY updated DESC LIMIT @limit";
                cmd.Parameters.AddWithValue("@from", Format(from));
                cmd.Parameters.AddWithValue("@to", Format(to));
                // Values below 1 are raised to 1, so at least one row is always requested.
                cmd.Parameters.AddWithValue("@limit", Math.Max(1, maxCount));
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var payload = reader.GetString(0);
                    var alarm = TryDeserialize(payload);
                    // Rows whose payload fails to parse or holds JSON null come back as null and
                    // are left out.
                    if (alarm is not null)
                    {
                        results.Add(alarm);
                    }
                }
            }
            catch (SQLiteException ex)
            {
                _logger.Error("[AlarmHistoryStore] 查询失败: " + ex.Message);
            }
        }
        return results;
    }

    /// <summary>
    /// 单行损坏会让一条坏行阻断整张页面读取。
    /// 遇到 <see cref="JsonException"/> 时记录 WARN 并跳过该行，保留其余可读历史。
    /// </summary>
    private SDM.Core.Models.Alarm? TryDeserialize(string payload)
    {
        try
        {
            return JsonConvert.DeserializeObject<SDM.Core.Models.Alarm>(payload);
        }
        catch (JsonException ex)
        {
            _logger.Warn("[AlarmHistoryStore] 历史行反序列化失败（已跳过）: " + ex.Message);
            return null;
        }
    }

    /// <summary>手动触发裁剪。</summary>
    public void TrimToCount(int maxCount)
    {
        lock (_gate)
        {
            try
            {
                using var conn = Open();
                TrimLocked(conn, maxCount);
            }
            catch (SQLiteException ex)
            {
                _logger.Warn("[AlarmHistoryStore] 裁剪失败（已忽略）: " + ex.Message);
            }
        }
    }

    private void TrimLocked(SQLiteConnection conn, int maxCount)
    {
        // A maxCount of zero or below still keeps one row.
        var keep = Math.Max(1, maxCount);
        using var cmd = conn.CreateCommand();
        // The subquery picks the rowids of the newest rows by updated; every other row is deleted
        // in a single statement.
        cmd.CommandText = "DELETE FROM alarm_history WHERE rowid NOT IN (SELECT rowid FROM alarm_history ORDER BY updated DESC LIMIT @limit)";
        cmd.Parameters.AddWithValue("@limit", keep);
        var removed = cmd.ExecuteNonQuery();
        if (removed > 0)
        {
            _logger.Info($"[AlarmHistoryStore] 已滚动清理 {removed} 条历史（保留 {keep} 条）");
        }
    }

    private void EnsureSchema()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            @"CREATE TABLE IF NOT EXISTS alarm_history(
    id       TEXT PRIMARY KEY,
    occurred TEXT NOT NULL,
    updated  TEXT NOT NULL,
    payload  TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_alarm_history_occurred ON alarm_history(occurred);
CREATE INDEX IF NOT EXISTS ix_alarm_history_updated ON alarm_history(updated);";
        cmd.ExecuteNonQuery();
    }

    private void ImportLegacyJson(string legacyPath)
    {
        if (!File.Exists(legacyPath))
        {
            return;
        }
        try
        {
            var json = File.ReadAllText(legacyPath);
            var list = JsonConvert.DeserializeObject<List<SDM.Core.Models.Alarm>>(json)
                       ?? new List<SDM.Core.Models.Alarm>();
            lock (_gate)
            {
                using var conn = Open();
                using var tx = conn.BeginTransaction();
                foreach (var alarm in list)
                {
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText =
                        "INSERT OR IGNORE INTO alarm_history(id, occurred, updated, payload) VALUES(@id, @occurred, @updated, @payload)";
                    cmd.Parameters.AddWithValue("@id", alarm.Id.ToString("N") + "_" +
                                                       alarm.UpdatedTime.Ticks.ToString());
                    cmd.Parameters.AddWithValue("@occurred", Format(alarm.OccurredTime));
                    cmd.Parameters.AddWithValue("@updated", Format(alarm.UpdatedTime));
                    cmd.Parameters.AddWithValue("@payload", JsonConvert.SerializeObject(alarm));
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
            // 归档旧文件，避免下次重启再重复导入
            File.Move(legacyPath, legacyPath + ".imported", overwrite: true);
            _logger.Info($"[AlarmHistoryStore] 旧 JSON 历史已导入 SQLite（{list.Count} 条）并归档: {legacyPath}.imported");
        }
        catch (Exception ex) when (ex is IOException or JsonException or SQLiteException)
        {
            _logger.Warn("[AlarmHistoryStore] 旧 JSON 历史导入失败（保留原文件，下次启动重试）: " + ex.Message);
        }
    }

    private SQLiteConnection Open() => SqliteStore.Open(_connectionString);

    private static string Format(DateTime time) =>
        time.ToString(TimeFormat, System.Globalization.CultureInfo.InvariantCulture);
}
