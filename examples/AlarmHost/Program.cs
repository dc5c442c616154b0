/*
 * Console host that prepares a data folder, builds the plug-in container and prints alarm and
 * toast events as they are published. It then reads commands from standard input until end of
 * input or quit. Each line is split on spaces and dispatched by its first word in Run, and any
 * exception from a command is printed while the loop goes on. Flow nodes and the settings view
 * model are driven by reflection from name=value pairs parsed by Pairs and converted with the
 * invariant culture.
 */
using System.Globalization;
using System.Reflection;
using AlarmHost;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Alarm.Wpf.ViewModels;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Enums;
using SDM.Core.Events;
using SDM.Core.Models;
using SDM.Flow.Abstractions;
using SDM.Flow.Abstractions.Metadata;
using SDM.Resources.Abstractions;
using SDM.Resources.Models;

// The host's part for the alarm plug-in: loads it from a data folder and runs one command a line.
string dataFolder = Path.GetFullPath(args.Length > 0 ? args[0] : "alarm-data");
string machinePath = Path.Combine(dataFolder, "machine.json");
// On first run the machine.json next to the executable is copied in. An existing file is kept, so
// edits in the data folder survive restarts.
if (!File.Exists(machinePath))
{
    Directory.CreateDirectory(dataFolder);
    File.Copy(Path.Combine(AppContext.BaseDirectory, "machine.json"), machinePath);
}

using ServiceProvider provider = PluginContainer.Build(dataFolder);
// Subscriptions are made before any command runs, so changes from every later command are echoed.
// The tokens are discarded, so the handlers stay for the life of the process.
var events = provider.GetRequiredService<IEventAggregator>();
events.GetEvent<PubSubEvent<AlarmChangedEvent>>().Subscribe(change => Console.WriteLine($"[event] {change.Kind}: {Describe(change.After)}"));
events.GetEvent<PubSubEvent<ToastNotification>>().Subscribe(toast => Console.WriteLine($"[toast] {toast.Level}: {toast.Message}"));
var alarms = provider.GetRequiredService<IAlarmSystem>();
// These are AlarmSettingsViewModel property names that "settings set" accepts and every settings
// command prints. RunSettings looks each one up by reflection and expects it to exist.
string[] settingFields = ["MaxHistoryCount", "BuzzerEnabled", "AutoAcknowledgeDelaySec", "ActiveRaiseDedupWindowMs", "ClearDebounceMs"];
Console.WriteLine($"报警插件已加载，数据目录: {dataFolder}。命令见 README，quit 退出。");

// ReadLine gives null at end of input, which ends the loop just like quit.
while (Console.ReadLine() is { } line)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    if (words[0] == "quit") break;
    try
    {
        Run(words);
    }
    catch (Exception ex)
    {
        Console.WriteLine("[error] " + ex.Message);
    }
}

void Run(string[] words)
{
    // A missing word gives the fallback, so "raise A1" uses level Warning and builds no message.
    string Arg(int index, string fallback = "") => words.Length > index ? words[index] : fallback;
    // Joins the words from index on, so "clear A1 sensor reset" gives the reason "sensor reset".
    string Rest(int index) => string.Join(' ', words.Skip(index));

    switch (words[0])
    {
        case "raise":
            // The level is parsed case-insensitively, so "raise A1 error" works. An unknown level
            // throws and is printed by the loop.
            Console.WriteLine("[raise] " + Describe(alarms.Raise(new AlarmRaiseRequest
            {
                AlarmId = Arg(1),
                Level = Enum.Parse<AlarmLevel>(Arg(2, nameof(AlarmLevel.Warning)), true),
                Source = new AlarmSource("AlarmHost", "Console", Arg(1)),
                Message = words.Length > 3 ? new AlarmMessage(string.Empty, Rest(3)) : null,
            })));
            break;
        case "ack":
            Console.WriteLine("[ack] " + alarms.Acknowledge(Arg(1), new AlarmOperationContext { OperatorId = Arg(2) }));
            break;
        case "clear":
            Console.WriteLine("[clear] " + alarms.Clear(Arg(1), new AlarmOperationContext { Reason = Rest(2) }));
            break;
        case "clearall":
            alarms.ClearAll();
            break;
        case "active":
            Print(alarms.GetActiveAlarms());
            break;
        case "history":
            // The argument is a number of days back from now, parsed with the invariant culture,
            // so "0.5" means the last twelve hours. With no argument it covers the last seven
            // days.
            Print(alarms.GetHistory(DateTime.Now.AddDays(-double.Parse(Arg(1, "7"), CultureInfo.InvariantCulture)), DateTime.Now));
            break;
        case "cfg":
            foreach (AlarmCfgEntry entry in alarms.GetAllCfg())
                Console.WriteLine($"  {entry.AlarmId} [{entry.Category}] {entry.Level} enabled={entry.Enabled} {entry.DisplayName}: {entry.Message}");
            break;
        case "resources":
            // Every registered resource provider is asked in turn, and each asynchronous call is
            // waited on synchronously because the command loop is synchronous.
            foreach (ISystemResourceProvider resources in provider.GetServices<ISystemResourceProvider>())
                foreach (SystemResourceNode node in resources.GetResourcesAsync().GetAwaiter().GetResult())
                    PrintNode(node, "  ");
            break;
        case "flow":
            RunFlowNode(Arg(1), Pairs(words.Skip(2)));
            break;
        case "settings":
            RunSettings(Arg(1), Pairs(words.Skip(2)));
            break;
        default:
            Console.WriteLine("未知命令: " + words[0]);
            break;
    }
}

void RunFlowNode(string id, List<(string Key, string Value)> pairs)
{
    // Takes the first plug-in type whose FlowNodeAttribute Id equals the argument. An unknown id
    // throws and is reported by the loop.
    Type type = PluginContainer.PluginAssembly.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<FlowNodeAttribute>()?.Id == id)
        ?? throw new ArgumentException("未知流程节点: " + id);
    // ActivatorUtilities fills constructor parameters from the container, so the node type need
    // not be registered itself.
    var node = (FlowNodeBase)ActivatorUtilities.CreateInstance(provider, type);
    var context = new FlowContext();
    foreach ((string key, string value) in pairs)
    {
        // A key starting with $ sets a flow variable instead of a parameter, so "$count=3" stores
        // the string "3" under "count".
        if (key.StartsWith('$'))
        {
            context.Variables[key[1..]] = value;
            continue;
        }
        // Only properties marked with ParamAttribute can be set. The text is converted to the
        // property's type with the invariant culture, so "1.5" works for a double.
        PropertyInfo property = type.GetProperties().FirstOrDefault(p => p.Name == key && p.IsDefined(typeof(ParamAttribute)))
            ?? throw new ArgumentException($"节点 {id} 没有参数 {key}");
        property.SetValue(node, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
    }
    var result = node.ExecuteAsync(context).GetAwaiter().GetResult();
    Console.WriteLine($"[flow] {node.Name}: succeeded={result.Succeeded} port={result.Port} output={result.Output} error={result.Error}");
}

void RunSettings(string verb, List<(string Key, string Value)> pairs)
{
    var settings = provider.GetRequiredService<AlarmSettingsViewModel>();
    switch (verb)
    {
        case "set":
            foreach ((string key, string value) in pairs)
            {
                // A name outside settingFields throws, but pairs before it have already been
                // applied.
                PropertyInfo property = settingFields.Contains(key) ? typeof(AlarmSettingsViewModel).GetProperty(key)! : throw new ArgumentException("未知设置项: " + key);
                property.SetValue(settings, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
            }
            break;
        case "save":
            settings.SaveCommand.Execute(null);
            break;
        case "reset":
            settings.ResetCommand.Execute(null);
            break;
        case "clearall":
            settings.ClearAllActiveCommand.Execute(null);
            break;
    }
    // Every verb, including an empty or unknown one, ends by printing the current values and
    // status, so "settings" alone shows them.
    foreach (string field in settingFields)
        Console.WriteLine($"  {field}={typeof(AlarmSettingsViewModel).GetProperty(field)!.GetValue(settings)}");
    Console.WriteLine("  StatusText=" + settings.StatusText);
}

// "Key=value" words; a word without '=' goes on with the value before it, so that values may hold spaces.
static List<(string Key, string Value)> Pairs(IEnumerable<string> words)
{
    var pairs = new List<(string Key, string Value)>();
    foreach (string word in words)
    {
        // "separator > 0" requires a non-empty key. A word starting with = is treated as a
        // continuation, or throws if it comes first.
        int separator = word.IndexOf('=');
        if (separator > 0)
            pairs.Add((word[..separator], word[(separator + 1)..]));
        else if (pairs.Count > 0)
            pairs[^1] = (pairs[^1].Key, pairs[^1].Value + " " + word);
        else
            throw new ArgumentException("参数应为 名称=值: " + word);
    }
    return pairs;
}

// Times use a 24-hour clock with milliseconds. An alarm without message info shows empty quotes.
static string Describe(Alarm alarm)
    => $"{alarm.AlarmId} {alarm.Level} {alarm.State} [{alarm.Category}] \"{alarm.MessageInfo?.DefaultText}\" occurred={alarm.OccurredTime:HH:mm:ss.fff} updated={alarm.UpdatedTime:HH:mm:ss.fff}";

static void Print(IReadOnlyList<Alarm> list)
{
    foreach (Alarm alarm in list) Console.WriteLine("  " + Describe(alarm));
    // The count is printed even for an empty list, as "(0)".
    Console.WriteLine($"  ({list.Count})");
}

static void PrintNode(SystemResourceNode node, string indent)
{
    Console.WriteLine($"{indent}{node.BrowseName} ({node.Kind}) {string.Join(" ", node.Variables.Select(v => v.Name + "=" + v.Description))}");
    // Each deeper level of the resource tree is indented by two more spaces.
    foreach (SystemResourceNode child in node.Children) PrintNode(child, indent + "  ");
}
