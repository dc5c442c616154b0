/*
 * Flow node that expands ${name} placeholders in an alarm message and logs a warning. It raises
 * the alarm through the injected alarm system when one exists, and it reports success through Out
 * in every case.
 */
using SDM.Core;
using SDM.Core.Abstractions;
using SDM.Core.Enums;
using SDM.Core.Models;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Platform.Alarm.Nodes;

[FlowNode("Alarm", FlowNodeGroup.Alarm, "触发报警", Icon = "Alarm", IconAsset = "ImgMessage.png")]
public class AlarmNode : FlowNodeBase
{
    private readonly IAlarmSystem _alarmService;

    [Param(Label = "报警代码", Group = "消息", Order = 0, Required = true)]
    public string AlarmCode { get; set; } = string.Empty;

    [Param(Label = "报警消息", Group = "消息", Order = 1, Description = "支持 ${变量名} 占位")]
    public string AlarmMessage { get; set; } = string.Empty;

    [Param(Label = "报警级别", Kind = ParamKind.Option, Group = "模式", Order = 2)]
    [ParamOption("Info", "信息")]
    [ParamOption("Warning", "警告")]
    [ParamOption("Error", "错误")]
    [ParamOption("Critical", "致命")]
    public string AlarmLevel { get; set; } = "Warning";

    public AlarmNode(ILogService logger = null, IAlarmSystem alarmService = null) : base(logger)
    {
        Name = "触发报警";
        _alarmService = alarmService;
    }

    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        var msg = AlarmMessage;
        foreach (var kvp in context.Variables)
            msg = msg.Replace("${" + kvp.Key + "}", kvp.Value?.ToString() ?? "");

        Logger?.Warn($"报警触发: [{AlarmCode}] {msg}");

        // Without an alarm system the node only logs, and it still succeeds.
        if (_alarmService != null)
        {
            // Full type names avoid a clash with the AlarmLevel and AlarmMessage properties.
            // Parsing ignores case, and an unrecognized level becomes Info rather than the Warning
            // default.
            var level = System.Enum.TryParse<SDM.Core.Enums.AlarmLevel>(AlarmLevel, true, out var l) ? l : SDM.Core.Enums.AlarmLevel.Info;
            // Category is fixed to Flow and AlarmCode doubles as the source key, so action rules
            // can match on either.
            _alarmService.Raise(new AlarmRaiseRequest
            {
                AlarmId = AlarmCode,
                Category = "Flow",
                Level = level,
                Source = new AlarmSource("Plugin.Platform.Alarm", "FlowNode", AlarmCode),
                Message = new SDM.Core.Models.AlarmMessage(string.Empty, msg)
            });
        }

        return Task.FromResult(Success(null, "Out"));
    }
}
