// Stand-in for the SDM SDK (SDM.Core.Events): not SDM's code. Event payloads carried by Prism's event aggregator.
using Prism.Events;
using SDM.Core.Models;

namespace SDM.Core.Events;

public enum AlarmChangeKind
{
    Raised,
    Reraised,
    Acknowledged,
    Cleared,
    Assigned
}

public sealed record AlarmChangedEvent(AlarmChangeKind Kind, Alarm? Before, Alarm After);

/// <summary>Published by the monitor when its rules (condition groups) change.</summary>
public sealed class ConditionGroupsChangedEvent
{
}

public enum ToastLevel
{
    Info,
    Success,
    Warning,
    Error
}

public sealed record ToastNotification(string Message, ToastLevel Level, int DurationMs);

public static class ToastNotificationPublisher
{
    public static void PublishToast(this IEventAggregator eventBus, string message, ToastLevel level, int durationMs = 3000)
        => eventBus.GetEvent<PubSubEvent<ToastNotification>>().Publish(new ToastNotification(message, level, durationMs));
}
