/*
 * Checks that the history CSV export writes its header row and escapes the fields properly.
 */
using Plugin.Platform.Alarm.Services;
using Plugin.Platform.Alarm.Wpf.ViewModels;
using SDM.Core.Models;

namespace Plugin.Platform.Alarm.Tests;

using Alarm = SDM.Core.Models.Alarm;

public sealed class HistoryCsvTests
{
    [Fact]
    public void Format_QuotesCommasQuotesAndLineBreaks()
    {
        // The id holds a comma, the category a line break and the message double quotes.
        var alarm = new Alarm { AlarmId = "A,1", Category = "line\nbreak", MessageInfo = new AlarmMessage("", "说 \"停\"") };

        string csv = AlarmHistoryCsvFormatter.Format([new AlarmItemViewModel(alarm)]);

        Assert.StartsWith("时间,发生时间,级别,状态,报警编号,类别,报警信息,来源,持续时间" + Environment.NewLine, csv);
        // Such fields are wrapped in quotes and their inner quotes are doubled.
        Assert.Contains(",\"A,1\",\"line\nbreak\",\"说 \"\"停\"\"\",", csv);
    }
}
