/*
 * Builds the alarm plug-in as the example host wires it, inside a temporary data folder with a
 * copy of the sample machine.json that a test may edit first. The executor and the parameter
 * uplink are replaced by a recorder that writes into the Actions and Uploads lists. Every
 * AlarmChangedEvent is appended to Changes. Restart rebuilds the container over the same folder,
 * so persisted files carry over, and Dispose removes the folder.
 */
using AlarmHost;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Prism.Dialogs;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Events;
using SDM.Core.Models;
using SDM.Plugin.SDK.Uplink;

namespace Plugin.Platform.Alarm.Tests;

using Alarm = SDM.Core.Models.Alarm;

/// <summary>The plug-in as the example host joins it, over a temporary data folder with the host's sample machine.json.</summary>
internal sealed class AlarmTestHost : IDisposable
{
    public AlarmTestHost(Action<JObject>? editMachine = null, Action<IServiceCollection>? configure = null, string? folder = null)
    {
        // A given folder is reused as it is. Restart relies on this to reopen the same databases.
        Folder = folder ?? Directory.CreateTempSubdirectory("alarm-tests-").FullName;
        string machinePath = Path.Combine(Folder, "machine.json");
        // machine.json is rewritten only when it is missing or an edit is requested, so a restart
        // keeps whatever the previous host saved.
        if (!File.Exists(machinePath) || editMachine != null)
        {
            // An edit is applied to the folder's own machine.json when there is one, otherwise to
            // the sample copied next to the test binaries.
            var machine = JObject.Parse(File.ReadAllText(File.Exists(machinePath) ? machinePath : Path.Combine(AppContext.BaseDirectory, "machine.json")));
            editMachine?.Invoke(machine);
            File.WriteAllText(machinePath, machine.ToString());
        }

        // One recorder instance backs both interfaces, so both registrations below share the same
        // lists.
        var recorder = new Recorder(Actions, Uploads);
        Provider = PluginContainer.Build(Folder, services =>
        {
            services.AddSingleton<IAlarmActionExecutor>(recorder);
            services.AddSingleton<IParameterChangeUploader>(recorder);
            // The test's own registrations are added after the recorder and can override it or any
            // default service.
            configure?.Invoke(services);
        });
        // The subscription is made once the container is built. Events raised while services were
        // being constructed are therefore not in Changes.
        Get<IEventAggregator>().GetEvent<PubSubEvent<AlarmChangedEvent>>().Subscribe(Changes.Add);
    }

    public string Folder { get; }
    public ServiceProvider Provider { get; }
    public List<(Alarm Alarm, AlarmActionDecision? Decision)> Actions { get; } = new();
    public List<ParameterChangeRecord> Uploads { get; } = new();
    public List<AlarmChangedEvent> Changes { get; } = new();
    public IAlarmSystem Alarms => Get<IAlarmSystem>();

    /// <summary>
    /// This throws when the type is not registered, so a bad configuration fails the test at once.
    /// </summary>
    public T Get<T>() where T : notnull => Provider.GetRequiredService<T>();

    /// <summary>
    /// Every raise gets a Source built from the alarm id, because the service rejects a request
    /// without one.
    /// </summary>
    public Alarm Raise(string alarmId, SDM.Core.Enums.AlarmLevel level, string text = "")
        => Alarms.Raise(new AlarmRaiseRequest
        {
            AlarmId = alarmId,
            Level = level,
            Source = new AlarmSource("Tests", "Unit", alarmId),
            Message = new AlarmMessage(string.Empty, text),
        });

    /// <summary>The same data folder, started again.</summary>
    public AlarmTestHost Restart(Action<IServiceCollection>? configure = null)
    {
        // Only the provider is released here. The folder must survive for the new host, and the
        // new host will delete it.
        Provider.Dispose();
        return new AlarmTestHost(null, configure, Folder);
    }

    public void Dispose()
    {
        Provider.Dispose();
        // Pooled SQLite connections can keep the database files open, which would make the delete
        // below fail.
        System.Data.SQLite.SQLiteConnection.ClearAllPools();
        // An IOException from a file still in use leaves the temporary folder behind instead of
        // failing the test.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }

    /// <summary>Records what the plug-in hands to the interlock executor and the parameter uplink.</summary>
    private sealed class Recorder(List<(Alarm, AlarmActionDecision?)> actions, List<ParameterChangeRecord> uploads)
        : IAlarmActionExecutor, IParameterChangeUploader
    {
        public void Execute(Alarm alarm, AlarmActionDecision? decision) => actions.Add((alarm, decision));

        public Task UploadBatchAsync(IReadOnlyList<ParameterChangeRecord> records, CancellationToken cancellationToken)
        {
            // The lock is needed because uploads can arrive on another thread while a test polls
            // this list under the same lock.
            lock (uploads) uploads.AddRange(records);
            return Task.CompletedTask;
        }
    }

    /// <summary>A dialog that gives the answers queued by the test; no answer left is a cancel.</summary>
    public sealed class QueuedDialog(params string[] answers) : IDialogService
    {
        private readonly Queue<string> _answers = new(answers);

        /// <summary>
        /// The callback runs synchronously. The answer goes back as the "text" parameter with OK,
        /// and a cancel carries empty parameters.
        /// </summary>
        public void ShowDialog(string name, DialogParameters parameters, Action<IDialogResult> callback)
            => callback(_answers.TryDequeue(out var answer)
                ? new DialogResult(ButtonResult.OK, new DialogParameters { ["text"] = answer })
                : new DialogResult(ButtonResult.Cancel, new DialogParameters()));
    }
}
