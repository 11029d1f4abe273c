/*
 * Records a registry value's earlier state, including whether it existed, so undo can rewrite or
 * delete it; Kind defaults to DWord.
 */
using System.Text.Json.Serialization;

using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Rules;

public sealed record RegistrySnapshot(
    RegistryRoot Root,
    string Key,
    string Name,
    bool Existed,
    RegistryValueType Kind = RegistryValueType.DWord,
    string? Data = null)
{
    [JsonIgnore] public string Display => RegistryRootNames.Display(Root, Key) + @"\" + Name;
}
