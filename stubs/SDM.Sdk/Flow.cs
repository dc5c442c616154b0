// Stand-in for the SDM SDK (SDM.Flow): not SDM's code. The flow engine's node base, context and node metadata.
using SDM.Core.Abstractions;
using SDM.Flow.Models;

namespace SDM.Flow.Models
{
    public sealed record FlowNodeResult(bool Succeeded, object? Output, string? Port, string? Error);
}

namespace SDM.Flow.Abstractions
{
    public interface IFlowContext
    {
        IDictionary<string, object?> Variables { get; }
    }

    public sealed class FlowContext : IFlowContext
    {
        public IDictionary<string, object?> Variables { get; } = new Dictionary<string, object?>();
    }

    public abstract class FlowNodeBase(ILogService? logger)
    {
        public string Name { get; set; } = string.Empty;

        protected ILogService? Logger { get; } = logger;

        public abstract Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default);

        protected FlowNodeResult Success(object? output, string port) => new(true, output, port, null);

        protected FlowNodeResult Failure(string error) => new(false, null, null, error);
    }
}

namespace SDM.Flow.Abstractions.Metadata
{
    public enum FlowNodeGroup
    {
        Alarm,
        Data
    }

    public enum ParamKind
    {
        Option
    }

    /// <summary>Offers a class to the flow engine under <see cref="Id"/>.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class FlowNodeAttribute(string id, FlowNodeGroup group, string displayName) : Attribute
    {
        public string Id { get; } = id;
        public FlowNodeGroup Group { get; } = group;
        public string DisplayName { get; } = displayName;
        public string? Icon { get; set; }
        public string? IconAsset { get; set; }
    }

    /// <summary>Marks a node property as a parameter that the flow editor sets.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParamAttribute : Attribute
    {
        public string? Label { get; set; }
        public ParamKind Kind { get; set; }
        public string? Group { get; set; }
        public int Order { get; set; }
        public string? Description { get; set; }
        public bool Required { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class ParamOptionAttribute(string value, string label) : Attribute
    {
        public string Value { get; } = value;
        public string Label { get; } = label;
    }
}
