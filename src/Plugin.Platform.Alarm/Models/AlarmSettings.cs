/*
 * Alarm configuration bound to the AlarmSettings config path. Numeric defaults are 50000 history
 * entries and 500 ms windows for both raise dedup and clear debounce.
 */
using System.Collections.Generic;
using SDM.Core;
using SDM.Core.Cfg;

namespace Plugin.Platform.Alarm.Models;

[CfgPath("AlarmSettings")]
public class AlarmSettings
{
    public bool BuzzerEnabled { get; set; }

    public int AutoAcknowledgeDelaySec { get; set; }

    public int MaxHistoryCount { get; set; } = 50000;

    public int ActiveRaiseDedupWindowMs { get; set; } = 500;

    public int ClearDebounceMs { get; set; } = 500;

    public List<AlarmLevelActionMapping> DefaultActionMappings { get; set; } = null;

    public List<AlarmActionRule> ActionRules { get; set; } = null;
}
