/*
 * Flow node that expands ${name} placeholders in a record line, optionally prefixes a local
 * timestamp, and writes the result as one line to a text file, appending or overwriting. I/O
 * errors are logged and returned as a failure. On success the written line is the node's output.
 */
using SDM.Core;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Flow.Models;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Platform.Alarm.Nodes;

[FlowNode("CsvRecord", FlowNodeGroup.Data, "CSV记录", Icon = "Document", IconAsset = "ImgMessage.png")]
public class CsvRecordNode : FlowNodeBase
{
    [Param(Label = "文件路径", Group = "消息", Order = 0, Required = true, Description = "CSV 文件输出路径")]
    public string FilePath { get; set; } = string.Empty;

    [Param(Label = "记录内容", Group = "消息", Order = 1, Description = "支持 ${变量名} 占位")]
    public string RecordData { get; set; } = string.Empty;

    [Param(Label = "追加时间戳", Group = "模式", Order = 2)]
    public bool AppendTimestamp { get; set; } = true;

    [Param(Label = "追加写入", Group = "模式", Order = 3, Description = "true=追加 / false=覆盖")]
    public bool AppendMode { get; set; } = true;

    public CsvRecordNode(ILogService logger = null) : base(logger)
    {
        Name = "CSV记录";
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        // An empty path fails at once, before any file access.
        if (string.IsNullOrEmpty(FilePath))
            return Failure("文件路径为空");

        try
        {
            var data = RecordData;
            foreach (var kvp in context.Variables)
                data = data.Replace("${" + kvp.Key + "}", kvp.Value?.ToString() ?? "");

            // The timestamp becomes the first column, separated from the data by a comma; the data
            // itself is written as is.
            var line = AppendTimestamp
                ? $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss.fff},{data}"
                : data;

            // For a bare file name the directory part is empty, so no directory is created.
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            if (AppendMode)
            {
                // Disposing the writer at the end of the block flushes and closes the file before
                // the line is logged.
                using var sw = new StreamWriter(FilePath, append: true);
                await sw.WriteLineAsync(line);
            }
            else
            {
                // Overwrite mode truncates the file, so afterwards it holds only this line.
                using var sw = new StreamWriter(FilePath, append: false);
                await sw.WriteLineAsync(line);
            }

            Logger?.Debug($"CSV记录: {line}");
            return Success(line, "Out");
        }
        catch (System.Exception ex)
        {
            Logger?.Error($"CSV记录失败: {ex.Message}");
            return Failure(ex.Message);
        }
    }
}
