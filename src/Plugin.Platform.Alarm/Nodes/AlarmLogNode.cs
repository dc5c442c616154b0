/*
 * Flow node that expands ${name} placeholders in a message from the flow variables. It writes the
 * result to the logger at the chosen level with a [Category] prefix and passes the expanded text
 * on through the Out port.
 */
using SDM.Core;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Platform.Alarm.Nodes;

[FlowNode("AlarmLog", FlowNodeGroup.Alarm, "报警日志", Icon = "Alarm", IconAsset = "NodeAction.png")]
public class AlarmLogNode : FlowNodeBase
{
    [Param(Label = "级别", Kind = ParamKind.Option, Group = "模式", Order = 0)]
    [ParamOption("Debug", "调试")]
    [ParamOption("Info", "信息")]
    [ParamOption("Warn", "警告")]
    [ParamOption("Error", "错误")]
    public string Level { get; set; } = "Info";

    [Param(Label = "消息", Group = "消息", Order = 1, Description = "支持 ${变量名} 占位")]
    public string Message { get; set; } = string.Empty;

    [Param(Label = "分类", Group = "消息", Order = 2)]
    public string Category { get; set; } = "Alarm";

    public AlarmLogNode(ILogService logger = null) : base(logger)
    {
        Name = "报警日志";
    }

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var msg = Message;
        // Each variable's ${key} is replaced with its string value, and a null value becomes
        // empty. Placeholders with no matching variable stay literal, e.g. "T=${T}" with T=42
        // gives "T=42".
        foreach (var kvp in context.Variables)
            msg = msg.Replace("${" + kvp.Key + "}", kvp.Value?.ToString() ?? "");

        // The level is compared case-insensitively, and "warning" is also accepted as Warn. Any
        // other value, Info included, logs at Info.
        switch (Level.ToLower())
        {
            case "debug": Logger?.Debug($"[{Category}] {msg}"); break;
            case "warn":
            case "warning": Logger?.Warn($"[{Category}] {msg}"); break;
            case "error": Logger?.Error($"[{Category}] {msg}"); break;
            default: Logger?.Info($"[{Category}] {msg}"); break;
        }
        return Task.FromResult(Success(msg, "Out"));
    }
}
