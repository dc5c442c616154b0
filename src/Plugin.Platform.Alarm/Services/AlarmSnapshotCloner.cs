/*
 * Copies an alarm into a new instance so the copy does not share the source's SourceInfo,
 * MessageInfo or Payload objects.
 */
using System.Collections.Generic;
using SDM.Core.Models;

namespace Plugin.Platform.Alarm.Services;

internal static class AlarmSnapshotCloner
{
    /// <summary>
    /// The Payload copy is shallow, so its values remain the same objects. MessageInfo.Args is
    /// passed along as the same reference. A null source throws NullReferenceException.
    /// </summary>
    public static SDM.Core.Models.Alarm Clone(SDM.Core.Models.Alarm source) =>
        new()
        {
            Id = source.Id,
            AlarmId = source.AlarmId,
            Category = source.Category,
            Level = source.Level,
            State = source.State,
            SourceInfo = source.SourceInfo is null
                ? null
                : new AlarmSource(source.SourceInfo.PluginId, source.SourceInfo.SourceType, source.SourceInfo.SourceKey),
            MessageInfo = source.MessageInfo is null
                ? null
                : new AlarmMessage(source.MessageInfo.Key, source.MessageInfo.DefaultText, source.MessageInfo.Args),
            OccurredTime = source.OccurredTime,
            UpdatedTime = source.UpdatedTime,
            ClearedTime = source.ClearedTime,
            Payload = source.Payload is null
                ? null
                : new Dictionary<string, object?>(source.Payload)
        };
}
