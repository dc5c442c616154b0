// Stand-in for the SDM SDK (SDM.Machine.Configuration): not SDM's code. A machine definition is a JSON object of
// named sections; each GetSection call returns a fresh copy (a missing section gives new T()).
using Newtonsoft.Json.Linq;

namespace SDM.Machine.Configuration;

public sealed class MachineDefinition(JObject sections)
{
    public T GetSection<T>(string name) where T : new()
        => sections[name] is { Type: not JTokenType.Null } token ? token.ToObject<T>() ?? new T() : new T();

    public void SetSection<T>(string name, T value) => sections[name] = JToken.FromObject(value!);

    internal JObject ToJson() => (JObject)sections.DeepClone();
}

public sealed record MachineDefinitionEdit(MachineDefinition Definition, MachineDefinition Baseline);

/// <summary>The machine definition as loaded at start: edits take effect after a restart.</summary>
public interface IActiveMachineDefinition
{
    MachineDefinition Capture();
}

public interface IMachineDocument
{
    MachineDefinitionEdit BeginEdit();

    /// <summary>Writes the edited definition and returns the new baseline.</summary>
    MachineDefinition Save(MachineDefinitionEdit edit);
}
