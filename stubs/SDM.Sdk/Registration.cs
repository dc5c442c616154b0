// Stand-in for the SDM SDK (SDM.Plugin.SDK): not SDM's code. The host registers every class marked
// [Singleton] (as itself) or [Singleton<TService>] (as TService) in its container.
namespace SDM.Plugin.SDK.Registration
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class SingletonAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class SingletonAttribute<TService> : SingletonAttribute
    {
    }
}

namespace SDM.Plugin.SDK.Uplink
{
    public sealed class ParameterChangeRecord
    {
        public string ParameterPath { get; set; } = string.Empty;
        public string? OldValue { get; set; }
        public string? NewValue { get; set; }
        public string OperatorName { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public DateTime ChangedTime { get; set; }
    }

    public interface IParameterChangeUploader
    {
        Task UploadBatchAsync(IReadOnlyList<ParameterChangeRecord> records, CancellationToken cancellationToken);
    }
}
