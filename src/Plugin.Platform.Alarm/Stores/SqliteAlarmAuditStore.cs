/*
 * Keeps an append-only alarm audit trail in the alarm_audit table of history.db, tying each row to
 * the one before it with a SHA-256 hash. The constructor creates the schema and then folds any
 * legacy audit.json into the chain. Append and that import both go through InsertLocked, which
 * loads the chain tail into _lastHash once and advances it after every insert. VerifyChain walks
 * the rows in seq order and recomputes every hash from the stored columns. All database work runs
 * under _gate, so each insert sees a consistent tail hash.
 */
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Plugin.Platform.Alarm.Models;
using SDM.Core.Abstractions;
using SDM.Core.Storage;
using SDM.Plugin.SDK.Registration;
using System.Data.SQLite;

namespace Plugin.Platform.Alarm.Stores;

/// <summary>
/// 报警审计防篡改存储。
/// 每条审计记录计算 <c>hash = SHA256(前链哈希 ‖ 本条内容)</c>，串成哈希链，
/// 首条的 prev-hash 为创世常量。篡改/删除中间记录会使后续哈希校验失败，
/// 由 <see cref="VerifyChain"/> 识别。
/// </summary>
[Singleton]
internal sealed class SqliteAlarmAuditStore
{
    /// <summary>
    /// This fixed-width, zero-padded text sorts the same as the times it encodes, so range filters
    /// and ORDER BY work on the TEXT timestamp column. The formatted string, not the DateTime, goes
    /// into the hash, so verification can rebuild the payload from stored text. Anything finer than
    /// milliseconds is dropped.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

    private readonly ILogService _logger;
    private readonly string _connectionString;
    /// <summary>
    /// Holds the hash of the newest chained row, or null when it must be reloaded from the
    /// database; it is read and written only under _gate.
    /// </summary>
    private string? _lastHash;
    private readonly object _gate = new();

    public SqliteAlarmAuditStore(IStoragePathService storagePathService, ILogService logger)
    {
        _logger = logger;

        var path = storagePathService.GetHistoryPath("history.db");
        SqliteStore.EnsureParentDirectory(path);
        _connectionString = SqliteStore.ConnectionString(path);

        // The table must exist before the legacy import below inserts into it.
        EnsureSchema();

        // 兼容导入：<history>/Alarm/audit.json → SQLite
        var legacyPath = storagePathService.GetHistoryPath("Alarm", "audit.json");
        ImportLegacyJson(legacyPath);
    }

    /// <summary>
    /// Write failures are logged, not thrown, so the caller cannot tell whether the record was
    /// chained. maxCount only drives the overflow warning and never deletes audit rows.
    /// </summary>
    public void Append(AlarmAuditRecord record, int maxCount)
    {
        lock (_gate)
        {
            try
            {
                using var conn = Open();
                InsertLocked(conn, record);
                WarnIfOverflow(conn, maxCount);
            }
            catch (SQLiteException ex)
            {
                _logger.Error("[AlarmAuditStore] 审计写入失败: " + ex.Message);
            }
        }
    }

    public IReadOnlyList<AlarmAuditRecord> Query(DateTime from, DateTime to, int maxCount = 1000)
    {
        var results = new List<AlarmAuditRecord>();
        lock (_gate)
        {
            try
            {
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"SELECT id, alarm_id, operation, operator_id, comment, category, level, state,
       source_plugin, source_type, source_key, message, timestamp
FROM alarm_audit
WHERE timestamp >= @from AND timestamp <= @to
ORDER BY timestamp DESC LIMIT @limit";
                cmd.Parameters.AddWithValue("@from", Format(from));
                cmd.Parameters.AddWithValue("@to", Format(to));
                // Values below 1 are raised to 1, so the query always asks for at least one row.
                // Results come newest first, and on a database error the rows read so far,
                // possibly none, are returned.
                cmd.Parameters.AddWithValue("@limit", Math.Max(1, maxCount));
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    results.Add(ReadRecord(reader));
                }
            }
            catch (SQLiteException ex)
            {
                _logger.Error("[AlarmAuditStore] 审计查询失败: " + ex.Message);
            }
        }
        return results;
    }

    /// <summary>
    /// 逐条回算哈希链：首条前链固定为创世（空串），之后每条的 prev-hash 需等于上一条 hash、
    /// 且自身 hash 能重算；返回 (是否整体可信, 首个异常行 seq 或 null)。
    /// </summary>
    public (bool ok, long? badSeq) VerifyChain()
    {
        // Unlike Append and Query, this method catches no SQLiteException, so database errors
        // reach the caller.
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT seq, id, alarm_id, operation, operator_id, comment, category, level, state,
       source_plugin, source_type, source_key, message, timestamp, prev_hash, hash
FROM alarm_audit ORDER BY seq ASC";
            var expectedPrev = string.Empty; // 创世常量起步
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var seq = reader.GetInt64(0);
                var prevHash = reader.GetString(14);
                var hash = reader.GetString(15);
                // Column indices here run one higher than in Query because seq is column 0. The
                // argument order must match InsertLocked exactly, or no row would recompute to its
                // stored hash.
                var payload = BuildHashPayload(
                    prevHash,
                    reader.GetString(1), reader.GetString(2), reader.GetInt32(3),
                    reader.GetString(4), reader.GetString(5), reader.GetString(6),
                    reader.GetInt32(7), reader.GetInt32(8), reader.GetString(9),
                    reader.GetString(10), reader.GetString(11), reader.GetString(12),
                    reader.GetString(13));
                // A removed middle row surfaces at its successor. With rows seq 1, 2 and 3 and row
                // 2 deleted, row 3's prev_hash is row 2's hash while expectedPrev is row 1's hash,
                // so the result is (false, 3). An edited field instead fails the recomputed-hash
                // test on that same row.
                if (prevHash != expectedPrev || hash != ComputeHash(payload))
                {
                    return (false, seq);
                }
                expectedPrev = hash;
            }
            return (true, null);
        }
    }

    private void InsertLocked(SQLiteConnection conn, AlarmAuditRecord record)
    {
        // On first use, or after a failed import has cleared it, the tail hash is read from the
        // newest row. An empty table yields the genesis value that VerifyChain also starts from.
        _lastHash ??= ReadLastHash(conn);
        var prevHash = _lastHash;
        var timestamp = Format(record.Timestamp);
        var payload = BuildHashPayload(
            prevHash, record.Id.ToString("N"), record.AlarmId, (int)record.Operation,
            record.OperatorId, record.Comment, record.Category, (int)record.Level,
            (int)record.State, record.SourcePluginId, record.SourceType, record.SourceKey,
            record.MessageText, timestamp);
        var hash = ComputeHash(payload);

        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"INSERT INTO alarm_audit(
    id, alarm_id, operation, operator_id, comment, category, level, state,
    source_plugin, source_type, source_key, message, timestamp, prev_hash, hash)
VALUES(@id, @alarmId, @op, @operator, @comment, @category, @level, @state,
       @srcPlugin, @srcType, @srcKey, @message, @timestamp, @prevHash, @hash)";
        cmd.Parameters.AddWithValue("@id", record.Id.ToString("N"));
        cmd.Parameters.AddWithValue("@alarmId", record.AlarmId);
        cmd.Parameters.AddWithValue("@op", (int)record.Operation);
        cmd.Parameters.AddWithValue("@operator", record.OperatorId);
        cmd.Parameters.AddWithValue("@comment", record.Comment);
        cmd.Parameters.AddWithValue("@category", record.Category);
        cmd.Parameters.AddWithValue("@level", (int)record.Level);
        cmd.Parameters.AddWithValue("@state", (int)record.State);
        cmd.Parameters.AddWithValue("@srcPlugin", record.SourcePluginId);
        cmd.Parameters.AddWithValue("@srcType", record.SourceType);
        cmd.Parameters.AddWithValue("@srcKey", record.SourceKey);
        cmd.Parameters.AddWithValue("@message", record.MessageText);
        cmd.Parameters.AddWithValue("@timestamp", timestamp);
        cmd.Parameters.AddWithValue("@prevHash", prevHash);
        cmd.Parameters.AddWithValue("@hash", hash);
        cmd.ExecuteNonQuery();
        // The cache advances only after ExecuteNonQuery succeeds, so a failed insert leaves the
        // cached tail unchanged.
        _lastHash = hash;
    }

    private void WarnIfOverflow(SQLiteConnection conn, int maxCount)
    {
        if (maxCount <= 0)
        {
            return;
        }
        using var countCmd = conn.CreateCommand();
        countCmd.CommandText = "SELECT COUNT(1) FROM alarm_audit";
        var count = Convert.ToInt64(countCmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
        // The warning fires once per thousand rows past the limit rather than on every append.
        // With maxCount 5000 it fires at counts 5001, 6001, 7001 and so on.
        if (count > maxCount && count % 1000 == 1)
        {
            // 审计永不裁剪（合规不可裁剪），仅提示归档规划
            _logger.Warn($"[AlarmAuditStore] 审计记录已达 {count} 条（建议上限 {maxCount}），请规划归档");
        }
    }

    private string ReadLastHash(SQLiteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT hash FROM alarm_audit ORDER BY seq DESC LIMIT 1";
        // With no rows, ExecuteScalar gives no string, and the genesis value is returned instead.
        return cmd.ExecuteScalar() as string ?? string.Empty;
    }

    private void EnsureSchema()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            @"CREATE TABLE IF NOT EXISTS alarm_audit(
    seq           INTEGER PRIMARY KEY AUTOINCREMENT,
    id            TEXT NOT NULL,
    alarm_id      TEXT NOT NULL,
    operation     INTEGER NOT NULL,
    operator_id   TEXT NOT NULL,
    comment       TEXT NOT NULL,
    category      TEXT NOT NULL,
    level         INTEGER NOT NULL,
    state         INTEGER NOT NULL,
    source_plugin TEXT NOT NULL,
    source_type   TEXT NOT NULL,
    source_key    TEXT NOT NULL,
    message       TEXT NOT NULL,
    timestamp     TEXT NOT NULL,
    prev_hash     TEXT NOT NULL,
    hash          TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_alarm_audit_timestamp ON alarm_audit(timestamp);";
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
            // A file holding the JSON literal null becomes an empty list, so the file is still
            // archived and nothing is chained.
            var list = JsonConvert.DeserializeObject<List<AlarmAuditRecord>>(json)
                       ?? new List<AlarmAuditRecord>();
            // 旧审计按原序依次链入新链（保留原有顺序与时间）
            lock (_gate)
            {
                // Every record goes into one transaction under _gate, so InsertLocked's cached
                // tail advances across the whole batch and the import lands all at once or not at
                // all.
                using var conn = Open();
                using var tx = conn.BeginTransaction();
                foreach (var record in list)
                {
                    InsertLocked(conn, record);
                }
                // 先归档再提交：归档失败则事务回滚，下次启动重试时不会重复导入
                File.Move(legacyPath, legacyPath + ".imported", overwrite: true);
                tx.Commit();
            }
            _logger.Info($"[AlarmAuditStore] 旧 JSON 审计已导入 SQLite（{list.Count} 条）并归档: {legacyPath}.imported");
        }
        catch (Exception ex) when (ex is IOException or JsonException or SQLiteException)
        {
            // 事务回滚后缓存的链尾哈希可能已不在库中，下次写入时重新读取
            lock (_gate)
            {
                _lastHash = null;
            }
            _logger.Warn("[AlarmAuditStore] 旧 JSON 审计导入失败（保留原文件，下次启动重试）: " + ex.Message);
        }
    }

    private SQLiteConnection Open() => SqliteStore.Open(_connectionString);

    private static AlarmAuditRecord ReadRecord(SQLiteDataReader reader)
    {
        return new AlarmAuditRecord
        {
            Id = Guid.TryParseExact(reader.GetString(0), "N", out var id) ? id : Guid.Empty,
            AlarmId = reader.GetString(1),
            Operation = (AlarmAuditOperation)reader.GetInt32(2),
            OperatorId = reader.GetString(3),
            Comment = reader.GetString(4),
            Category = reader.GetString(5),
            Level = (SDM.Core.Enums.AlarmLevel)reader.GetInt32(6),
            State = (SDM.Core.Models.AlarmState)reader.GetInt32(7),
            SourcePluginId = reader.GetString(8),
            SourceType = reader.GetString(9),
            SourceKey = reader.GetString(10),
            MessageText = reader.GetString(11),
            Timestamp = DateTime.ParseExact(reader.GetString(12), TimeFormat, System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// 组装哈希载荷（分隔符 '|'；状态枚举保存为原始数值，补记 prev-hash）。
    /// payload 次序：prevHash | id | alarmId | operation | operatorId | comment | category
    ///              | level | state | sourcePlugin | sourceType | sourceKey | message | timestamp。
    /// </summary>
    private static string BuildHashPayload(string prevHash, string id, string alarmId, int operation,
        string operatorId, string comment, string category, int level, int state,
        string sourcePlugin, string sourceType, string sourceKey, string message, string timestamp)
    {
        // Insert and verification share this builder, which is what lets VerifyChain reproduce
        // each stored hash.
        return string.Join("|", prevHash, id, alarmId, operation, operatorId, comment, category,
            level, state, sourcePlugin, sourceType, sourceKey, message, timestamp);
    }

    /// <summary>
    /// Produces 64 uppercase hex characters, the form stored in hash and prev_hash and compared as
    /// plain strings in VerifyChain.
    /// </summary>
    private static string ComputeHash(string payload) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));

    private static string Format(DateTime time) =>
        time.ToString(TimeFormat, System.Globalization.CultureInfo.InvariantCulture);
}
