/*
 * Hooks the plug-in into Prism's module lifecycle: RegisterTypes runs first, so OnInitialized can
 * resolve the notifier, and because it is a singleton, that instance is the one every later
 * resolution shares.
 */
using Plugin.Platform.Alarm.Services;
using Plugin.Platform.Alarm.Wpf.ViewModels;
using Plugin.Platform.Alarm.Wpf.Views;
using Prism.Ioc;
using Prism.Modularity;

namespace Plugin.Platform.Alarm.Wpf;

/// <summary>
/// 报警插件启动：注册报警弹窗协调器与 Toast 通知器、两个导航视图，初始化后启动通知器。
/// </summary>
public sealed class AlarmModule : IModule
{
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterSingleton<AlarmDialogCoordinator>();
        containerRegistry.RegisterSingleton<AlarmToastNotifier>();
        // Only the management view names its view model here; the settings view is registered
        // without one.
        containerRegistry.RegisterForNavigation<AlarmManagementView, AlarmManagementViewModel>();
        containerRegistry.RegisterForNavigation<AlarmSettingsView>();
    }

    public void OnInitialized(IContainerProvider containerProvider)
        => containerProvider.Resolve<AlarmToastNotifier>().Start();
}
