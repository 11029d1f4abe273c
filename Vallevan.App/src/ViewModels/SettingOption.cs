namespace Vallevan.App.ViewModels;

/// <summary>Combobox seçeneği: the value it represents + its display text.</summary>
public sealed record SettingOption(string Value, string Label)
{
    /// <summary>
    /// The combo box shows Label when no item template is given.
    /// </summary>
    public override string ToString() => Label;
}
