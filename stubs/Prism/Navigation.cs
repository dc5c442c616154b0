// Stand-in for Prism (Prism.Navigation.Regions, Prism.Ioc, Prism.Modularity): not Prism's code.
// Only the members that the plug-in's view model and its start call.
namespace Prism.Navigation.Regions
{
    public sealed class NavigationParameters : Dictionary<string, object?>
    {
        /// <summary>
        /// Only a value already of type T counts: a string holding a number gives false here,
        /// whereas Prism's parameters convert it.
        /// </summary>
        public bool TryGetValue<T>(string key, out T? value)
        {
            bool found = base.TryGetValue(key, out var raw) && raw is T;
            value = found ? (T)raw! : default;
            return found;
        }
    }

    public sealed class NavigationContext(NavigationParameters parameters)
    {
        public NavigationParameters Parameters { get; } = parameters;
    }

    public interface INavigationAware
    {
        void OnNavigatedTo(NavigationContext navigationContext);
        bool IsNavigationTarget(NavigationContext navigationContext);
        void OnNavigatedFrom(NavigationContext navigationContext);
    }
}

namespace Prism.Ioc
{
    public interface IContainerRegistry
    {
        void RegisterSingleton<T>();
        void RegisterForNavigation<TView>();
        void RegisterForNavigation<TView, TViewModel>();
    }

    public interface IContainerProvider
    {
        T Resolve<T>();
    }
}

namespace Prism.Modularity
{
    public interface IModule
    {
        void RegisterTypes(Prism.Ioc.IContainerRegistry containerRegistry);
        void OnInitialized(Prism.Ioc.IContainerProvider containerProvider);
    }
}
