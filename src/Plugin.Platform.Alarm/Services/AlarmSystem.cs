/*
 * Implements IAlarmSystem by passing each alarm operation to DefaultAlarmService unchanged. It
 * also serves configuration entries from AlarmCfgCatalog when one is supplied.
 */
using System;
using System.Collections.Generic;
using SDM.Core.Abstractions;
using SDM.Core.Enums;
using SDM.Core.Models;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Alarm.Services;

/// <summary>
/// Alarm-manager facade over DefaultAlarmService.
/// </summary>
[Singleton<IAlarmSystem>]
internal sealed class AlarmSystem : IAlarmSystem
{
    private readonly DefaultAlarmService _alarms;
    /// <summary>
    /// Lazy, so the catalog and its dependencies are created only on the first GetAllCfg call.
    /// </summary>
    private readonly Lazy<AlarmCfgCatalog>? _catalog;

    public AlarmSystem(DefaultAlarmService alarms, Lazy<AlarmCfgCatalog>? catalog = null)
    {
        // The alarm service is required, while the catalog is optional.
        _alarms = alarms ?? throw new ArgumentNullException(nameof(alarms));
        _catalog = catalog;
    }

    public SDM.Core.Models.Alarm Raise(AlarmRaiseRequest request) => _alarms.Raise(request);

    public bool Clear(string alarmCode, AlarmOperationContext? context = null) => _alarms.Clear(alarmCode, context);

    public bool Acknowledge(string alarmCode, AlarmOperationContext? context = null) => _alarms.Acknowledge(alarmCode, context);

    public void ClearAll() => _alarms.ClearAll();

    public IReadOnlyList<SDM.Core.Models.Alarm> GetActiveAlarms() => _alarms.GetActiveAlarms();

    /// <summary>
    /// maxCount defaults to 1000 and is passed through as given.
    /// </summary>
    public IReadOnlyList<SDM.Core.Models.Alarm> GetHistory(DateTime from, DateTime to, int maxCount = 1000) => _alarms.GetHistory(from, to, maxCount);

    public bool HasAlarm(AlarmLevel minLevel = AlarmLevel.Warning) => _alarms.HasAlarm(minLevel);

    /// <summary>
    /// Without a catalog, an empty list is returned. Each call rebuilds the list from the rule
    /// catalog and the dictionary.
    /// </summary>
    public IReadOnlyList<AlarmCfgEntry> GetAllCfg() => _catalog?.Value.GetAll() ?? [];
}
