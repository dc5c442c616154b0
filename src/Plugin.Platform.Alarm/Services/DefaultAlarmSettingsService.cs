/*
 * Reads the AlarmSettings section once at construction and rejects it if invalid. It also runs
 * edit sessions on the machine document. BeginEdit must come before Save. Save validates the
 * draft, writes the section, keeps the baseline that the document returns, and hands the JSON diff
 * of old and new values to the registered uploaders in the background. Save never replaces
 * Settings, so saved values take effect only after a restart.
 */
using SDM.Machine.Configuration;
using SDM.Core.Serialization;
using Plugin.Platform.Alarm.Models;
using System.Collections.Generic;
using SDM.Plugin.SDK.Uplink;
using Newtonsoft.Json;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Alarm.Services;

[Singleton]
public sealed class DefaultAlarmSettingsService
{
    /// <summary>
    /// Assigned only in the constructor; Save does not update it.
    /// </summary>
    public AlarmSettings Settings { get; }
    private readonly SDM.Machine.Configuration.IMachineDocument _document;
    private readonly ILogService? _logger;
    private readonly ISecurityService? _securityService;
    private readonly IReadOnlyList<IParameterChangeUploader> _parameterChangeUploaders;
    /// <summary>
    /// Null until BeginEdit is called; Save throws while it is null.
    /// </summary>
    private MachineDefinitionEdit? _edit;

    public DefaultAlarmSettingsService(
        IActiveMachineDefinition active,
        IMachineDocument document,
        ILogService? logger = null,
        ISecurityService? securityService = null,
        IEnumerable<IParameterChangeUploader>? parameterChangeUploaders = null)
    {
        _document = document;
        _logger = logger;
        _securityService = securityService;
        _parameterChangeUploaders = parameterChangeUploaders?.ToList() ?? new List<IParameterChangeUploader>();
        // Invalid settings make the constructor throw InvalidDataException.
        Settings = active.Capture().GetSection<AlarmSettings>("AlarmSettings");
        Validate(Settings);
    }

    public AlarmSettings BeginEdit()
    {
        // Each call replaces any earlier edit session.
        _edit = _document.BeginEdit();
        return _edit.Definition.GetSection<AlarmSettings>("AlarmSettings");
    }

    public void Save(AlarmSettings draft)
    {
        Validate(draft);
        var edit = _edit ?? throw new InvalidOperationException("请先加载报警设置。");
        // Read before SetSection so the diff compares against the values held before this save.
        string previousJson = Newtonsoft.Json.JsonConvert.SerializeObject(edit.Definition.GetSection<AlarmSettings>("AlarmSettings"), Newtonsoft.Json.Formatting.Indented);
        edit.Definition.SetSection("AlarmSettings", draft);
        // The record copy keeps the definition and records the saved baseline, so a later Save in
        // the same session continues from it.
        _edit = edit with { Baseline = _document.Save(edit) };
        _logger?.Info("报警设置已保存，重启后生效。");
        string newJson = Newtonsoft.Json.JsonConvert.SerializeObject(draft, Newtonsoft.Json.Formatting.Indented);
        DispatchSettingsChangeUpload(previousJson, newJson);
    }

    private void DispatchSettingsChangeUpload(string previousJson, string newJson)
    {
        if (_parameterChangeUploaders.Count == 0) return;
        // Every change path is prefixed with "settings/Alarm".
        var changes = SDM.Core.Serialization.JsonParameterDiff.Diff(previousJson, newJson, "settings/Alarm");
        if (changes.Count == 0) return;
        var now = DateTime.Now;
        // The operator name is empty when there is no security service or no current user.
        string operatorName = _securityService?.CurrentUser?.Username ?? string.Empty;
        var records = changes.Select(c => new ParameterChangeRecord
        {
            ParameterPath = c.Path,
            OldValue = c.OldValue,
            NewValue = c.NewValue,
            OperatorName = operatorName,
            Source = "AlarmSettings",
            ChangedTime = now,
        }).ToList();

        // Save returns before the upload runs. Uploaders run one after another, so a failure stops
        // the rest. The continuation runs only on a fault and logs the base exception's message.
        Task.Run(async () =>
        {
            foreach (var uploader in _parameterChangeUploaders)
            {
                await uploader.UploadBatchAsync(records, CancellationToken.None).ConfigureAwait(false);
            }
        }).ContinueWith(t =>
        {
            _logger?.Error("[ParamUplink] 报警设置变更上报失败: " + t.Exception?.GetBaseException().Message, null);
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
    }

    private static void Validate(AlarmSettings settings)
    {
        // MaxHistoryCount must be at least 1; the delay and window values may be 0.
        if (settings.MaxHistoryCount <= 0 || settings.AutoAcknowledgeDelaySec < 0
            || settings.ActiveRaiseDedupWindowMs < 0 || settings.ClearDebounceMs < 0)
            throw new System.IO.InvalidDataException("报警保留条数和延时配置无效。");
        if (settings.DefaultActionMappings == null || settings.ActionRules == null)
            throw new System.IO.InvalidDataException("报警动作映射和规则必须显式配置。");

        // Every defined level must map exactly once; a missing level or a duplicate mapping
        // throws.
        foreach (var level in Enum.GetValues<SDM.Core.Enums.AlarmLevel>())
        {
            if (settings.DefaultActionMappings.Count(mapping => mapping.Level == level) != 1)
                throw new System.IO.InvalidDataException($"报警级别 {level} 必须显式配置一次默认动作。");
        }

        // Catches level or action values that lie outside the enums' defined members.
        if (settings.DefaultActionMappings.Any(mapping => !Enum.IsDefined(mapping.Level) || !Enum.IsDefined(mapping.Action)))
            throw new System.IO.InvalidDataException("报警默认动作映射无效。");

        foreach (var rule in settings.ActionRules)
        {
            if (!Enum.IsDefined(rule.Action) || rule.Level.HasValue && !Enum.IsDefined(rule.Level.Value))
                throw new System.IO.InvalidDataException($"报警规则 {rule.Name} 的级别或动作无效。");
            var handling = rule.Handling;
            // When a rule has Handling, it needs a timeout from 1 to 86400 seconds inclusive and
            // non-null Inputs. Rules without Handling skip this check.
            if (handling is not null && (handling.TimeoutSeconds is < 1 or > 86400 || handling.Inputs is null))
                throw new System.IO.InvalidDataException($"报警规则 {rule.Name} 的处置流程配置无效。");
        }
    }
}
