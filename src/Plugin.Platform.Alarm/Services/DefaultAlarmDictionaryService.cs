/*
 * Loads alarm dictionary entries once, from the "AlarmDictionary" section of the active machine
 * definition, and serves lookups by id without regard to case. The constructor and every read
 * produce fresh copies, so callers cannot change the stored entries.
 */
using Plugin.Platform.Alarm.Models;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Alarm.Services;

[Singleton]
internal sealed class DefaultAlarmDictionaryService
{
    private readonly Dictionary<string, AlarmDictionaryEntry> _entries;
    private readonly object _gate = new();

    public DefaultAlarmDictionaryService(IActiveMachineDefinition active)
    {
        var items = active.Capture().GetSection<List<AlarmDictionaryEntry>>("AlarmDictionary");
        // Example: entries "E01" and "e01" form one group because the grouping ignores case, so
        // construction throws InvalidDataException.
        if (items.Any(item => string.IsNullOrWhiteSpace(item.AlarmId)) ||
            items.GroupBy(item => item.AlarmId, StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1))
            throw new InvalidDataException("报警字典 ID 为空或重复。");

        _entries = items.ToDictionary(item => item.AlarmId, Clone, StringComparer.OrdinalIgnoreCase);
    }

    public bool TryResolve(string alarmId, out AlarmDictionaryEntry? entry)
    {
        lock (_gate)
        {
            // A null id is looked up as the empty string. That never matches, because blank ids
            // were rejected at construction.
            if (_entries.TryGetValue(alarmId ?? string.Empty, out var item))
            {
                entry = Clone(item);
                return true;
            }

            entry = null;
            return false;
        }
    }

    public IReadOnlyList<AlarmDictionaryEntry> GetAll()
    {
        // Sorts by id on each call, ignoring case, and returns a new list of copies.
        lock (_gate)
            return _entries.Values.OrderBy(e => e.AlarmId, StringComparer.OrdinalIgnoreCase).Select(Clone).ToList();
    }

    /// <summary>
    /// Copies exactly the listed properties into a new entry.
    /// </summary>
    private static AlarmDictionaryEntry Clone(AlarmDictionaryEntry entry) => new()
    {
        AlarmId = entry.AlarmId,
        DisplayName = entry.DisplayName,
        Category = entry.Category,
        Level = entry.Level,
        MessageKey = entry.MessageKey,
        DefaultText = entry.DefaultText,
        RecoverySuggestion = entry.RecoverySuggestion,
        DefaultAction = entry.DefaultAction,
    };
}
