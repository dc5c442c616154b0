// Stand-ins for the SDM host's own services (not SDM's code), for the example host and the tests: the log, the
// storage folders, the machine-definition file, the signed-in user, and plain stand-ins that print what they
// receive for the security audit log, the dialogs (answered on standard input), the interlock executor
// (a device) and the parameter uplink (a server).
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prism.Dialogs;
using SDM.Core.Abstractions;
using SDM.Core.Models;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK.Uplink;

namespace SDM.Host;

public sealed class ConsoleLogService : ILogService
{
    public void Debug(string message) => Console.WriteLine("[debug] " + message);
    public void Info(string message) => Console.WriteLine("[info] " + message);
    public void Warn(string message) => Console.WriteLine("[warn] " + message);
    public void Error(string message, Exception? exception = null) => Console.WriteLine("[error] " + message + (exception == null ? "" : " (" + exception.Message + ")"));
}

/// <summary>History and data zones as two folders under one root.</summary>
public sealed class FolderStoragePathService(string root) : IStoragePathService
{
    public string GetHistoryPath(params string[] parts) => Path.Combine([root, "history", .. parts]);
    public string GetDataPath(params string[] parts) => Path.Combine([root, "data", .. parts]);
}

/// <summary>The machine definition in one JSON file; the monitor's rules are its section "MonitorRules".</summary>
public sealed class MachineDefinitionFile(string path) : IActiveMachineDefinition, IMachineDocument, IMonitorRuleCatalog
{
    private readonly MachineDefinition _loaded = Read(path);

    public MachineDefinition Capture() => _loaded;

    public MachineDefinitionEdit BeginEdit() => new(Read(path), Read(path));

    public MachineDefinition Save(MachineDefinitionEdit edit)
    {
        File.WriteAllText(path, edit.Definition.ToJson().ToString(Formatting.Indented));
        return Read(path);
    }

    public MonitorRuleSet Load() => new() { Rules = Read(path).GetSection<List<MonitorRule>>("MonitorRules") };

    private static MachineDefinition Read(string path)
        => new(File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject());
}

public sealed class SignedInUser(string username, params string[] permissions) : ISecurityService
{
    public SecurityUser? CurrentUser { get; } = new() { Username = username };
    public bool HasPermission(string permission) => permissions.Contains(permission, StringComparer.OrdinalIgnoreCase);
}

public sealed class ConsoleSecurityAuditLog : ISecurityAuditService
{
    public void Log(SecurityAuditEntry entry)
        => Console.WriteLine($"[security-audit] {entry.Action} user={entry.Username} result={entry.Result} detail={entry.Detail} justification={entry.Justification}");
}

/// <summary>Prints the dialog and reads the answer from standard input: an empty line cancels.</summary>
public sealed class ConsoleDialogService : IDialogService
{
    public void ShowDialog(string name, DialogParameters parameters, Action<IDialogResult> callback)
    {
        Console.WriteLine($"[dialog] {name}: {string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value))} (empty line = cancel)");
        string? answer = Console.ReadLine();
        callback(string.IsNullOrWhiteSpace(answer)
            ? new DialogResult(ButtonResult.Cancel, new DialogParameters())
            : new DialogResult(ButtonResult.OK, new DialogParameters { ["text"] = answer }));
    }
}

public sealed class ConsoleInterlockExecutor : IAlarmActionExecutor
{
    public void Execute(Alarm alarm, AlarmActionDecision? decision)
        => Console.WriteLine($"[interlock] {alarm.AlarmId}: {decision?.Action} ({decision?.Reason}){(decision?.Handling == null ? "" : " handling=" + decision.Handling.Name)}");
}

public sealed class ConsoleParameterChangeUploader : IParameterChangeUploader
{
    public Task UploadBatchAsync(IReadOnlyList<ParameterChangeRecord> records, CancellationToken cancellationToken)
    {
        foreach (var record in records)
        {
            Console.WriteLine($"[uplink] {record.ParameterPath}: {record.OldValue} -> {record.NewValue} by {record.OperatorName} ({record.Source})");
        }
        return Task.CompletedTask;
    }
}
