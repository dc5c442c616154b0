/*
 * Maps one alarm level to the action used when no action rule matches.
 */
using SDM.Core.Enums;
using SDM.Core.Models;

namespace Plugin.Platform.Alarm.Models;

public sealed class AlarmLevelActionMapping
{
    public AlarmLevel Level { get; set; }

    public AlarmAction Action { get; set; } = AlarmAction.Notify;
}
