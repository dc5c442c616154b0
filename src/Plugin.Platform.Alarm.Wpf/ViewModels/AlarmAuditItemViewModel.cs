/*
 * Wraps an AlarmAuditRecord for display. The operation name is looked up as a localized string
 * keyed by the enum name, and falls back to that name. A blank operator, comment or message shows
 * as "--", and the timestamp is formatted to the second.
 */
using SDM.UI.Foundation.Localization;
using Plugin.Platform.Alarm.Models;

namespace Plugin.Platform.Alarm.Wpf.ViewModels;

internal sealed class AlarmAuditItemViewModel
{
    public AlarmAuditItemViewModel(AlarmAuditRecord record)
    {
        Record = record;
    }

    public AlarmAuditRecord Record { get; }
    public string AlarmId => Record.AlarmId;
    /// <summary>
    /// The key is built from the enum member name, so renaming a member also changes which
    /// localization entry is found.
    /// </summary>
    public string Operation => SDM.UI.Foundation.Localization.Loc.T("AlarmMgmt.AuditOp." + Record.Operation.ToString(), Record.Operation.ToString());
    public string OperatorId => string.IsNullOrWhiteSpace(Record.OperatorId) ? "--" : Record.OperatorId;
    public string Comment => string.IsNullOrWhiteSpace(Record.Comment) ? "--" : Record.Comment;
    public string MessageText => string.IsNullOrWhiteSpace(Record.MessageText) ? "--" : Record.MessageText;
    public string State => Record.State.ToString();
    public string TimeText => Record.Timestamp.ToString("yyyy-MM-dd HH:mm:ss");
}
