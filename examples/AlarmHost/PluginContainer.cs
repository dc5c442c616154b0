/*
 * Builds the dependency-injection container for the alarm plug-in. It registers the host's console
 * and folder-backed services first, then each plug-in type marked with SingletonAttribute, then
 * the caller's own registrations. Microsoft's container resolves the last registration of a
 * service type, so later registrations win.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Alarm.Services;
using Prism.Dialogs;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Host;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK.Registration;
using SDM.Plugin.SDK.Uplink;

namespace AlarmHost;

/// <summary>The host's part: the container with the plug-in's [Singleton] classes and the host's services.</summary>
public static class PluginContainer
{
    /// <summary>
    /// Scanned here for [Singleton] types and searched by Program for flow node types.
    /// </summary>
    public static readonly Assembly PluginAssembly = typeof(DefaultAlarmSettingsService).Assembly;

    /// <param name="dataFolder">holds machine.json and the history database</param>
    /// <param name="configure">runs last, so that its registrations win</param>
    public static ServiceProvider Build(string dataFolder, Action<IServiceCollection>? configure = null)
    {
        var services = new ServiceCollection();
        // One MachineDefinitionFile instance backs three service interfaces, so all three share
        // its loaded state.
        var machine = new MachineDefinitionFile(Path.Combine(dataFolder, "machine.json"));
        services.AddSingleton<ILogService, ConsoleLogService>();
        services.AddSingleton<IStoragePathService>(new FolderStoragePathService(dataFolder));
        services.AddSingleton<IActiveMachineDefinition>(machine);
        services.AddSingleton<IMachineDocument>(machine);
        services.AddSingleton<IMonitorRuleCatalog>(machine);
        services.AddSingleton<IEventAggregator, EventAggregator>();
        services.AddSingleton<ISecurityService>(new SignedInUser("operator", "Alarm.Config", "Alarm.Clear", "Alarm.Ack", "Alarm.Handle", "System.Export"));
        services.AddSingleton<ISecurityAuditService, ConsoleSecurityAuditLog>();
        services.AddSingleton<IDialogService, ConsoleDialogService>();
        services.AddSingleton<IAlarmActionExecutor, ConsoleInterlockExecutor>();
        services.AddSingleton<IParameterChangeUploader, ConsoleParameterChangeUploader>();
        // Open generic registration lets any service take Lazy<T> and defer resolving T until
        // Value is first read.
        services.AddTransient(typeof(Lazy<>), typeof(LazyService<>));

        foreach (Type type in PluginAssembly.GetTypes())
        {
            // GetCustomAttribute throws AmbiguousMatchException if a type carries more than one
            // SingletonAttribute.
            if (type.GetCustomAttribute<SingletonAttribute>() is { } singleton)
            {
                Type attributeType = singleton.GetType();
                // When the attribute's own type is generic, the class is registered under its
                // first type argument. With the plain attribute, the class is registered as
                // itself.
                services.AddSingleton(attributeType.IsGenericType ? attributeType.GetGenericArguments()[0] : type, type);
            }
        }

        configure?.Invoke(services);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Captures the provider that created this Lazy and resolves T from it on first access to
    /// Value.
    /// </summary>
    internal sealed class LazyService<T>(IServiceProvider provider) : Lazy<T>(provider.GetRequiredService<T>) where T : notnull;
}
