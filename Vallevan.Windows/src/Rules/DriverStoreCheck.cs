/*
 * Holds one driver-store check result as an immutable record: a single driver package or a grouped
 * set, with its size and whether it can be removed. ToFinding turns it into the generic Finding.
 * The fix-related flags in that Finding all come from Removable, and the record itself is attached
 * as Payload. Deconstruct returns the values in constructor order.
 */
#pragma warning disable IDE0060


using Vallevan.Core.Modules;
using Vallevan.Windows.Parsing;

namespace Vallevan.Windows.Rules;

public sealed record DriverStoreCheck
{
    /// <summary>
    /// Only the first five arguments are required; the rest default to not preselected, no
    /// packages, zero size and no item list.
    /// </summary>
    public DriverStoreCheck(string Id, string Group, string Title, string Detail, bool Removable, bool SelectedByDefault = false, DriverPackage? Package = null, DriverPackage? Newest = null, long SizeBytes = 0, IReadOnlyList<string>? Items = null)
    {
        this.Id = Id;
        this.Group = Group;
        this.Title = Title;
        this.Detail = Detail;
        this.Removable = Removable;
        this.SelectedByDefault = SelectedByDefault;
        this.Package = Package;
        this.Newest = Newest;
        this.SizeBytes = SizeBytes;
        this.Items = Items;
    }

    public string    Id                { get; init; }
    public string    Group             { get; init; }
    public string    Title             { get; init; }
    public string    Detail            { get; init; }
    public bool      Removable         { get; init; }
    public bool      SelectedByDefault { get; init; }
    public DriverPackage? Package      { get; init; }
    public DriverPackage? Newest       { get; init; }   // for "superseded" checks — the package it's replaced by
    public long      SizeBytes         { get; init; }
    public IReadOnlyList<string>? Items { get; init; }   // the packages a grouped check covers

    /// <summary>
    /// ItemCount is never below 1. Items null gives 1, an empty list gives Math.Max(1, 0) = 1, and
    /// three items give 3. A check that is not removable is never preselected, even when
    /// SelectedByDefault is true. Path and Timestamp are null when Package is null.
    /// </summary>
    public Finding ToFinding(string moduleId) => new()
    {
        Id                  = Id,
        ModuleId            = moduleId,
        Group               = Group,
        Title               = Title,
        Detail              = Detail,
        Path                = Package?.Folder,
        SizeBytes           = SizeBytes,
        Items               = Items ?? Array.Empty<string>(),
        ItemCount           = Math.Max(1, Items?.Count ?? 1),
        Severity            = Severity.Info,
        CanFix              = Removable,
        SelectedByDefault   = Removable && SelectedByDefault,
        RequiresElevation   = Removable,
        SafeToAutoApply     = false,        // every driver-package removal demands eyes — the user picks
        Timestamp           = Package?.Date,
        Payload             = this
    };

    /// <summary>
    /// The out parameters follow constructor order, so a positional pattern binds the same slots
    /// the constructor fills.
    /// </summary>
    public void Deconstruct(out string Id, out string Group, out string Title, out string Detail, out bool Removable, out bool SelectedByDefault, out DriverPackage? Package, out DriverPackage? Newest, out long SizeBytes, out IReadOnlyList<string>? Items)
    {
        Id = this.Id;
        Group = this.Group;
        Title = this.Title;
        Detail = this.Detail;
        Removable = this.Removable;
        SelectedByDefault = this.SelectedByDefault;
        Package = this.Package;
        Newest = this.Newest;
        SizeBytes = this.SizeBytes;
        Items = this.Items;
    }
}
