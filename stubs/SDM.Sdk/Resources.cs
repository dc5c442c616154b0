// Stand-in for the SDM SDK (SDM.Resources): not SDM's code. The resource tree that providers hand to the host.
namespace SDM.Resources.Models
{
    public enum ResourceNodeKind
    {
        Folder,
        Operation
    }

    public sealed class ResourceVariable
    {
        public string Name { get; set; } = string.Empty;
        public string DataType { get; set; } = string.Empty;
        public bool IsReadOnly { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }

    public sealed class SystemResourceNode
    {
        public string BrowseName { get; set; } = string.Empty;
        public ResourceNodeKind Kind { get; set; }
        public List<SystemResourceNode> Children { get; } = new();
        public List<ResourceVariable> Variables { get; } = new();
    }
}

namespace SDM.Resources.Abstractions
{
    using SDM.Resources.Models;

    public interface ISystemResourceProvider
    {
        string Name { get; }
        void SubscribeResourcesChanged(Action handler);
        void UnsubscribeResourcesChanged(Action handler);
        Task<IReadOnlyList<SystemResourceNode>> GetResourcesAsync(CancellationToken cancellationToken = default);
    }
}
