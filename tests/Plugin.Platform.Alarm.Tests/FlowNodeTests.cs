/*
 * Runs the alarm flow nodes against a FlowContext whose variables fill the ${name} placeholders.
 * AlarmNode raises an alarm through the host's alarm system and AlarmLogNode returns the filled
 * message, both built from the container. CsvRecordNode is created directly and writes lines to a
 * file, appending or overwriting and optionally adding a timestamp first.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Alarm.Nodes;
using SDM.Core.Enums;
using SDM.Core.Models;
using SDM.Flow.Abstractions;

namespace Plugin.Platform.Alarm.Tests;

using Alarm = SDM.Core.Models.Alarm;

public sealed class FlowNodeTests
{
    /// <summary>
    /// Each tuple becomes one flow variable. Repeated keys overwrite earlier ones.
    /// </summary>
    private static FlowContext Context(params (string Key, object? Value)[] variables)
    {
        var context = new FlowContext();
        foreach (var (key, value) in variables) context.Variables[key] = value;
        return context;
    }

    [Fact]
    public async Task AlarmNode_RaisesTheAlarmWithItsVariablesFilledIn()
    {
        using var host = new AlarmTestHost();
        // ActivatorUtilities supplies the node's constructor dependencies from the host container.
        var node = ActivatorUtilities.CreateInstance<AlarmNode>(host.Provider);
        node.AlarmCode = "F1";
        node.AlarmMessage = "温度 ${t} 过高";
        // The level is given in lower case and still comes out as Error. The raised alarm gets
        // category "Flow".
        node.AlarmLevel = "error";

        var result = await node.ExecuteAsync(Context(("t", 85)));

        Assert.Equal((true, "Out"), (result.Succeeded, result.Port));
        Alarm alarm = Assert.Single(host.Alarms.GetActiveAlarms());
        Assert.Equal(("F1", AlarmLevel.Error, "Flow", "温度 85 过高"), (alarm.AlarmId, alarm.Level, alarm.Category, alarm.MessageInfo!.DefaultText));
    }

    [Fact]
    public async Task AlarmLogNode_LogsItsMessageWithItsVariablesFilledIn()
    {
        using var host = new AlarmTestHost();
        var node = ActivatorUtilities.CreateInstance<AlarmLogNode>(host.Provider);
        // A placeholder with no variable of that name is left unchanged in the output.
        node.Message = "${who} 完成 ${n} 件, ${missing}";

        var result = await node.ExecuteAsync(Context(("who", "工位1"), ("n", 3)));

        Assert.Equal((true, "工位1 完成 3 件, ${missing}"), (result.Succeeded, result.Output));
    }

    [Fact]
    public async Task CsvRecordNode_AppendsOrOverwrites_WithAnOptionalTimestamp_AndFailsWithoutAPath()
    {
        // The "out" subfolder does not exist yet, so the first write has to create it.
        string path = Path.Combine(Directory.CreateTempSubdirectory("alarm-tests-").FullName, "out", "record.csv");
        var node = new CsvRecordNode { FilePath = path, RecordData = "${a},${b}", AppendTimestamp = false };

        await node.ExecuteAsync(Context(("a", 1), ("b", 2)));
        await node.ExecuteAsync(Context(("a", 3), ("b", 4)));
        Assert.Equal(["1,2", "3,4"], File.ReadAllLines(path));

        // With append off, the file is overwritten and keeps only the newest line.
        node.AppendMode = false;
        node.AppendTimestamp = true;
        await node.ExecuteAsync(Context(("a", 5), ("b", 6)));
        string line = Assert.Single(File.ReadAllLines(path));
        // The timestamp, down to milliseconds, comes before the record and is separated from it by
        // a comma.
        Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3},5,6$", line);

        node.FilePath = string.Empty;
        // An empty path gives a failed result with an error message, not an exception.
        var failure = await node.ExecuteAsync(Context());
        Assert.Equal((false, "文件路径为空"), (failure.Succeeded, failure.Error));
    }
}
