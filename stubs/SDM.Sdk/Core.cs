// Stand-in for the SDM SDK (SDM.Core.Serialization, SDM.Core.Storage, SDM.Core.Cfg, SDM.Core.Security):
// not SDM's code.
using System.Data.SQLite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SDM.Core.Serialization
{
    public sealed record ParameterDiff(string Path, string? OldValue, string? NewValue);

    public static class JsonParameterDiff
    {
        /// <summary>Every leaf that differs between two JSON documents, with its path under <paramref name="root"/>.</summary>
        public static IReadOnlyList<ParameterDiff> Diff(string oldJson, string newJson, string root)
        {
            var diffs = new List<ParameterDiff>();
            Walk(JToken.Parse(oldJson), JToken.Parse(newJson), root, diffs);
            return diffs;
        }

        private static void Walk(JToken? before, JToken? after, string path, List<ParameterDiff> diffs)
        {
            if (before is JContainer || after is JContainer)
            {
                var beforeChildren = Children(before);
                var afterChildren = Children(after);
                foreach (var key in beforeChildren.Keys.Union(afterChildren.Keys))
                {
                    Walk(beforeChildren.GetValueOrDefault(key), afterChildren.GetValueOrDefault(key), path + "/" + key, diffs);
                }
                return;
            }

            string? oldValue = Text(before), newValue = Text(after);
            if (oldValue != newValue)
            {
                diffs.Add(new ParameterDiff(path, oldValue, newValue));
            }
        }

        private static Dictionary<string, JToken> Children(JToken? token) => token switch
        {
            JObject obj => obj.Properties().ToDictionary(p => p.Name, p => p.Value),
            JArray array => array.Select((item, index) => (item, index)).ToDictionary(x => x.index.ToString(), x => x.item),
            _ => new Dictionary<string, JToken>()
        };

        private static string? Text(JToken? token) => token switch
        {
            null or { Type: JTokenType.Null } => null,
            JValue { Value: string text } => text,
            _ => token.ToString(Formatting.None)
        };
    }
}

namespace SDM.Core.Storage
{
    public static class SqliteStore
    {
        public static void EnsureParentDirectory(string path)
        {
            string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        }

        public static string ConnectionString(string path) => new SQLiteConnectionStringBuilder { DataSource = path }.ToString();

        public static SQLiteConnection Open(string connectionString)
        {
            var connection = new SQLiteConnection(connectionString);
            connection.Open();
            return connection;
        }
    }
}

namespace SDM.Core.Cfg
{
    /// <summary>Names the machine-definition section that a settings class is stored under.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CfgPathAttribute(string path) : Attribute
    {
        public string Path { get; } = path;
    }
}

namespace SDM.Core.Security
{
    /// <summary>Marks a view-model method as a command guarded by a permission.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PermissionCommandAttribute(string permission) : Attribute
    {
        public string Permission { get; } = permission;
        public string? CanExecute { get; set; }
        public bool RequireJustification { get; set; }
    }
}
