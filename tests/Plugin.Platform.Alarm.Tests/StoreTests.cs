/*
 * Checks the SQLite stores in the data folder's history database. History survives a restart,
 * skips rows it cannot read and can be trimmed to the newest rows. The audit store's hash chain
 * finds edited or deleted rows. Legacy JSON files are imported once and renamed with ".imported",
 * and an import whose rename fails stays in place to be retried.
 */
using System.Data.SQLite;
using Newtonsoft.Json;
using Plugin.Platform.Alarm.Models;
using Plugin.Platform.Alarm.Stores;
using SDM.Core.Enums;
using SDM.Core.Models;

namespace Plugin.Platform.Alarm.Tests;

using Alarm = SDM.Core.Models.Alarm;

public sealed class StoreTests
{
    /// <summary>
    /// The bounds are fixed once for the class and span a day on each side, so they cover every row
    /// written here.
    /// </summary>
    private static readonly DateTime From = DateTime.Now.AddDays(-1), To = DateTime.Now.AddDays(1);

    [Fact]
    public void History_IsKeptInSqlite_AcrossARestart()
    {
        using var first = new AlarmTestHost();
        first.Raise("A1", AlarmLevel.Warning, "first");
        // The clear is stamped 3 seconds later to get past the 2000 ms debounce.
        first.Alarms.Clear("A1", new AlarmOperationContext { Time = DateTime.Now.AddSeconds(3) });

        using var host = first.Restart();

        var rows = host.Alarms.GetHistory(From, To);
        // History holds a row per state, newest first: the Cleared row and then the original
        // Active row.
        Assert.Equal([AlarmState.Cleared, AlarmState.Active], rows.Select(a => a.State));
        Assert.All(rows, a => Assert.Equal("first", a.MessageInfo!.DefaultText));
    }

    [Fact]
    public void History_SkipsACorruptRow_AndTrimsToTheNewestRows()
    {
        using var host = new AlarmTestHost();
        host.Raise("A1", AlarmLevel.Warning);
        host.Raise("B1", AlarmLevel.Warning);
        using (var conn = new SQLiteConnection("Data Source=" + Path.Combine(host.Folder, "history", "history.db")))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // This row is added straight to the table with payload text that is not valid JSON.
            cmd.CommandText = "INSERT INTO alarm_history(id, occurred, updated, payload) VALUES('bad', '2000-01-01 00:00:00.000', '2000-01-01 00:00:00.000', '{not json')";
            cmd.ExecuteNonQuery();
        }

        // Even from DateTime.MinValue, the row that cannot be read is skipped and the two valid
        // rows come back newest first.
        Assert.Equal(["B1", "A1"], host.Alarms.GetHistory(DateTime.MinValue, To).Select(a => a.AlarmId));

        // Trimming to 1 keeps only the newest row.
        host.Get<SqliteAlarmHistoryStore>().TrimToCount(1);

        Assert.Equal("B1", Assert.Single(host.Alarms.GetHistory(DateTime.MinValue, To)).AlarmId);
    }

    [Fact]
    public void Audit_HashChainVerifies_AndFindsTheFirstEditedOrDeletedRow()
    {
        using var host = new AlarmTestHost();
        host.Raise("A1", AlarmLevel.Warning);
        host.Alarms.Acknowledge("A1");
        host.Raise("B1", AlarmLevel.Warning);
        host.Raise("C1", AlarmLevel.Warning);
        var store = host.Get<SqliteAlarmAuditStore>();
        // The four operations wrote audit rows with seq 1 to 4, and the chain verifies with no
        // broken row.
        Assert.Equal((true, (long?)null), store.VerifyChain());

        Execute(host, "UPDATE alarm_audit SET comment = 'edited' WHERE seq = 3");
        // Editing the comment of seq 3 breaks the chain at 3.
        Assert.Equal((false, (long?)3), store.VerifyChain());

        // Setting the comment back to empty and deleting seq 2 still reports 3, the first row
        // after the gap.
        Execute(host, "UPDATE alarm_audit SET comment = '' WHERE seq = 3; DELETE FROM alarm_audit WHERE seq = 2");
        Assert.Equal((false, (long?)3), store.VerifyChain());
    }

    [Fact]
    public void LegacyJson_IsImportedOnce_AndArchived()
    {
        string folder = Directory.CreateTempSubdirectory("alarm-tests-").FullName;
        string legacy = Path.Combine(folder, "history", "Alarm");
        Directory.CreateDirectory(legacy);
        var alarm = new Alarm { Id = Guid.NewGuid(), AlarmId = "OLD", State = AlarmState.Active, OccurredTime = DateTime.Now, UpdatedTime = DateTime.Now };
        File.WriteAllText(Path.Combine(legacy, "history.json"), JsonConvert.SerializeObject(new[] { alarm }));
        File.WriteAllText(Path.Combine(legacy, "audit.json"), JsonConvert.SerializeObject(new[]
        {
            new AlarmAuditRecord { AlarmId = "OLD", Operation = AlarmAuditOperation.Raise },
            new AlarmAuditRecord { AlarmId = "OLD", Operation = AlarmAuditOperation.Clear },
        }));

        using var first = new AlarmTestHost(folder: folder);
        // Using the alarm system starts the stores, and that runs the legacy import.
        first.Alarms.GetActiveAlarms();
        // The import ran in the first host, and this restart must not add the legacy records a
        // second time.
        using var host = first.Restart();

        Assert.Equal("OLD", Assert.Single(host.Alarms.GetHistory(From, To)).AlarmId);
        Assert.Equal(2, host.Get<SqliteAlarmAuditStore>().Query(From, To).Count);
        // The imported audit records are part of the hash chain and verify with it.
        Assert.Equal((true, (long?)null), host.Get<SqliteAlarmAuditStore>().VerifyChain());
        Assert.Equal(["audit.json.imported", "history.json.imported"], Directory.GetFiles(legacy).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void LegacyJson_WhoseArchivingFails_IsKept_AndImportedOnlyOnceLater()
    {
        string folder = Directory.CreateTempSubdirectory("alarm-tests-").FullName;
        string legacy = Path.Combine(folder, "history", "Alarm");
        // A folder already at the archive name blocks renaming audit.json.
        Directory.CreateDirectory(Path.Combine(legacy, "audit.json.imported"));
        File.WriteAllText(Path.Combine(legacy, "audit.json"), JsonConvert.SerializeObject(new[] { new AlarmAuditRecord { AlarmId = "OLD" } }));

        using var first = new AlarmTestHost(folder: folder);
        first.Alarms.GetActiveAlarms();
        // With the rename blocked, the first start imports nothing and leaves audit.json where it
        // is.
        Assert.Empty(first.Get<SqliteAlarmAuditStore>().Query(From, To));
        Directory.Delete(Path.Combine(legacy, "audit.json.imported"));
        using var host = first.Restart();

        // Once the blocking folder is removed, the next start imports the single record once and
        // archives the file.
        Assert.Single(host.Get<SqliteAlarmAuditStore>().Query(From, To));
        Assert.Equal(["audit.json.imported"], Directory.GetFiles(legacy).Select(Path.GetFileName));
    }

    /// <summary>
    /// Opens a separate connection to the history database so a test can run raw SQL on it.
    /// </summary>
    private static void Execute(AlarmTestHost host, string sql)
    {
        using var conn = new SQLiteConnection("Data Source=" + Path.Combine(host.Folder, "history", "history.db"));
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
