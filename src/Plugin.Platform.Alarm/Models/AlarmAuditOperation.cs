/*
 * Lists the alarm actions recorded in the audit trail.
 */
using SDM.Core.Enums;

namespace Plugin.Platform.Alarm.Models;

internal enum AlarmAuditOperation
{
    Raise,
    Clear,
    Acknowledge
}
