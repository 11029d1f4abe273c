namespace Vallevan.Windows.Platform;

/// <summary>One registry value: hive, key and value name ("" = the default value).</summary>
public sealed record RegistryValueRef(RegistryRoot Root, string Key, string Name)
{
    public override string ToString() => RegistryRootNames.Display(Root, Key) + @"\" + Name;
}
