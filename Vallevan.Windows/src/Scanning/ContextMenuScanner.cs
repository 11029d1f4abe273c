using Vallevan.Core.Localization;
using Vallevan.Core.Scanning;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Scanning;

/// <summary>
/// The bare facts about a PE file's version resource.
/// </summary>
public sealed record FileVersionSummary(string Company, string Product, string Description);

/// <summary>
/// One object the shell right-click menu creates or excludes.
/// </summary>
/// <param name="Kind">extension or command</param>
/// <param name="Scope">the extension point: *, Directory, AllFilesystemObjects, exe</param>
/// <param name="Name">the extension subkey name (an item CLSID) or the verb itself</param>
/// <param name="DisplayName">what the menu shows</param>
/// <param name="Root">the hive the entry comes from</param>
/// <param name="Key">the entry's own key</param>
/// <param name="Clsid">the handler's CLSID, for shell extensions</param>
/// <param name="DllPath">the handler's DLL, resolved</param>
/// <param name="Command">the command line, for static verbs</param>
/// <param name="Company">the handler file's version resource</param>
/// <param name="Product">the handler file's version resource</param>
/// <param name="Enabled">false when something has told this item not to load</param>
/// <param name="Protected">leave these alone; removing them breaks Windows itself</param>
/// <param name="Broken">the handler, or the file a verb runs, no longer exists on disk</param>
/// <param name="BrokenReason">why it's considered broken</param>
/// <param name="Extended">Shift-click only</param>
/// <param name="Is32Bit">the entry comes from the 32-bit (WOW6432Node) hive</param>
/// <param name="BlockedInMachine">HKLM has also blocked the handler, overruling an HKCU re-enable</param>
/// <param name="TargetPath">the file the entry loads or runs</param>
public sealed record ContextMenuEntry(
    ContextMenuEntryKind Kind,
    string Scope,
    string Name,
    string DisplayName,
    RegistryRoot Root,
    string Key,
    string? Clsid,
    string? DllPath,
    string? Command,
    string? Company,
    string? Product,
    bool Enabled,
    bool Protected,
    bool Broken,
    string? BrokenReason,
    bool Extended,
    bool Is32Bit,
    bool BlockedInMachine,
    string? TargetPath)
{
    /// <summary>
    /// Built from kind, short hive name, scope and name, so the same item from HKCU and HKLM gets
    /// different ids.
    /// </summary>
    public string Id => $"{(Kind == ContextMenuEntryKind.ShellExtension ? "ext" : "verb")}:{RegistryRootNames.Short(Root)}:{Scope}:{Name}";

    public string Location => RegistryRootNames.Display(Root, Key);

    public string KindLabel => Kind == ContextMenuEntryKind.ShellExtension
        ? L.T("kabuk uzantısı (COM)")
        : L.T("statik komut");
}

public sealed class ContextMenuScanner
{
    private const string SoftwareClasses = @"Software\Classes";
    private const string ShellExtensionsBlocked = @"Software\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked";
    private const string ShellExtensionsApproved = @"Software\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved";

    // HKCU first: where both hives declare the same item, the user's record is kept.
    private static readonly RegistryRoot[] Roots = { RegistryRoot.CurrentUser, RegistryRoot.LocalMachine };

    private readonly IRegistry _registry;
    private readonly FileProbe _files;
    private readonly Func<string, FileVersionSummary?> _versionInfo;
    private readonly string _systemRoot;

    public ContextMenuScanner(IRegistry registry, FileProbe files, Func<string, FileVersionSummary?> versionInfo, string systemRoot)
    {
        _registry = registry;
        _files = files;
        _versionInfo = versionInfo;
        _systemRoot = systemRoot;
    }

    public IReadOnlyList<ContextMenuEntry> Scan(CancellationToken ct = default)
    {
        // Both block lists are read once per scan and shared by every handler.
        var blockedUser = BlockedClsids(RegistryRoot.CurrentUser);
        var blockedMachine = BlockedClsids(RegistryRoot.LocalMachine);
        var result = new List<ContextMenuEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var scope in ContextMenuRules.HandlerScopes)
        {
            foreach (var root in Roots)
            {
                var key = $@"{SoftwareClasses}\{scope}\shellex\ContextMenuHandlers";
                foreach (var name in _registry.GetSubKeyNames(root, key))
                {
                    ct.ThrowIfCancellationRequested();
                    // The dedupe key leaves out the hive, and Roots lists HKCU first, so an HKCU
                    // item hides the HKLM item with the same scope and name. The same name under
                    // another scope still counts separately.
                    if (!seen.Add($"ext|{scope}|{name}"))
                        continue;
                    result.Add(Handler(root, scope, $@"{key}\{name}", name, blockedUser, blockedMachine));
                }
            }
        }

        foreach (var scope in ContextMenuRules.VerbScopes)
        {
            foreach (var root in Roots)
            {
                var key = $@"{SoftwareClasses}\{scope}\shell";
                foreach (var verb in _registry.GetSubKeyNames(root, key))
                {
                    ct.ThrowIfCancellationRequested();
                    // A verb is marked as seen before Verb can drop it, so an HKCU verb with
                    // ProgrammaticAccessOnly also hides the HKLM verb of that name.
                    if (!seen.Add($"verb|{scope}|{verb}"))
                        continue;
                    if (Verb(root, scope, $@"{key}\{verb}", verb) is { } entry)
                        result.Add(entry);
                }
            }
        }

        return result;
    }

    /// <summary>The CLSIDs a hive has blocked, normalized.</summary>
    public HashSet<string> BlockedClsids(RegistryRoot root)
    {
        // Value names that do not normalize to a CLSID are dropped. Lookups ignore case.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in _registry.GetValueNames(root, ShellExtensionsBlocked))
            if (ContextMenuRules.NormalizeClsid(name) is { } clsid)
                result.Add(clsid);
        return result;
    }

    private ContextMenuEntry Handler(
        RegistryRoot root,
        string scope,
        string key,
        string name,
        HashSet<string> blockedUser,
        HashSet<string> blockedMachine)
    {
        // The key holds the CLSID as its default value, or is named for the CLSID itself.
        var clsid = ContextMenuRules.NormalizeClsid(_registry.GetString(root, key, "")) ?? ContextMenuRules.NormalizeClsid(name);

        string? dll = null;
        string? displayName = null;
        var registered = false;
        var hasServer = false;
        var is32 = false;

        if (clsid is not null)
        {
            // A CLSID key without a server does not stop the search. Registration and display name
            // can come from one hive and the DLL and bitness from a later one. The first root that
            // has a server wins.
            foreach (var (clsidRoot, path, wow) in ClsidRoots)
            {
                var clsidKey = $@"{path}\CLSID\{clsid}";
                if (!_registry.KeyExists(clsidRoot, clsidKey))
                    continue;
                registered = true;
                displayName ??= Blank(_registry.GetString(clsidRoot, clsidKey, ""));

                var server = ContextMenuRules.CleanServerPath(
                    _registry.GetString(clsidRoot, clsidKey + @"\InprocServer32", "") ?? _registry.GetString(clsidRoot, clsidKey + @"\LocalServer32", ""),
                    _files.Expand);
                if (server is null)
                    continue;

                hasServer = true;
                // A relative server is looked up on PATH by file name only. If that fails it stays
                // relative, and relative paths skip the existence checks below, so it is never
                // reported missing.
                if (!WinPath.IsRooted(server))
                    server = _files.FindInPath(WinPath.FileName(server)) ?? server;
                dll = server;
                is32 = wow;
                break;
            }

            displayName ??= Blank(_registry.GetString(RegistryRoot.LocalMachine, ShellExtensionsApproved, clsid));
        }

        // Version data is read only for a rooted path that exists.
        var version = dll is not null && WinPath.IsRooted(dll) && _files.FileExists(dll) ? _versionInfo(dll) : null;
        // Display name fallback order: CLSID default value, then the HKLM Approved value named by
        // the CLSID, then the file description, then the key name.
        displayName ??= Blank(version?.Description) ?? name;

        // Only the first failing check is reported: unreadable CLSID, then no registration, then
        // no server, then a missing rooted DLL.
        var broken = clsid is null
            ? L.T("CLSID okunamadı (anahtarın varsayılan değeri GUID değil)")
            : !registered
                ? L.T($"CLSID kaydı yok: {clsid}")
                : !hasServer
                    ? L.T("Sunucu DLL kaydı yok (InprocServer32)")
                    : dll is not null && WinPath.IsRooted(dll) && !_files.FileExists(dll)
                        ? L.T($"DLL yok: {dll}")
                        : null;

        return new ContextMenuEntry(
            ContextMenuEntryKind.ShellExtension,
            scope,
            name,
            displayName,
            root,
            key,
            clsid,
            dll,
            null,
            Blank(version?.Company),
            Blank(version?.Product),
            Enabled: clsid is null || !blockedUser.Contains(clsid) && !blockedMachine.Contains(clsid),
            Protected: ContextMenuRules.IsProtectedHandler(clsid, name, dll, _systemRoot),
            Broken: broken is not null,
            BrokenReason: broken,
            Extended: false,
            Is32Bit: is32,
            BlockedInMachine: clsid is not null && blockedMachine.Contains(clsid),
            TargetPath: dll);
    }

    private ContextMenuEntry? Verb(RegistryRoot root, string scope, string key, string verb)
    {
        if (_registry.ValueExists(root, key, "ProgrammaticAccessOnly"))
            return null;

        var displayName = ContextMenuRules.VerbDisplayName(
            verb,
            _registry.GetString(root, key, "MUIVerb"),
            _registry.GetString(root, key, ""));

        // A blank or absent command leaves the verb with no target and never broken.
        var command = Blank(_registry.GetString(root, $@"{key}\command", ""));
        string? target = null;
        string? brokenReason = null;

        if (command is not null)
        {
            var resolved = RegistryPathResolver.Resolve(command, _files.Expand, _files.FileExists);
            target = resolved.Path;

            // A bare name is looked up on PATH.
            if (resolved.Kind == CommandTargetKind.BareName && target is not null)
                target = _files.FindInPath(target) ?? target;

            // The message uses the path as parsed from the command, not the PATH-resolved target.
            if (OrphanRules.TargetMissing(resolved, _files))
                brokenReason = L.T($"Komutun dosyası yok: {resolved.Path}");
        }

        var version = target is not null && WinPath.IsRooted(target) && _files.FileExists(target) ? _versionInfo(target) : null;
        // The tool's own verbs are never reported broken and are always protected.
        var vallevan = ContextMenuRules.IsVallevanVerb(verb);
        if (vallevan)
            brokenReason = null;

        return new ContextMenuEntry(
            ContextMenuEntryKind.StaticVerb,
            scope,
            verb,
            displayName,
            root,
            key,
            null,
            null,
            command,
            Blank(version?.Company),
            Blank(version?.Product),
            Enabled: !_registry.ValueExists(root, key, "LegacyDisable"),
            Protected: vallevan || ContextMenuRules.IsProtectedVerb(verb),
            Broken: brokenReason is not null,
            BrokenReason: brokenReason,
            Extended: _registry.ValueExists(root, key, "Extended"),
            Is32Bit: false,
            BlockedInMachine: false,
            TargetPath: target);
    }

    /// <summary>
    /// Whitespace-only or null becomes null; anything else is trimmed.
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// CLSID subtrees a .dll / .exe handler may be registered under, HKCU first.
    ///   - Software\Classes\CLSID
    ///   - Software\Classes\WOW6432Node\CLSID   (32-bit COM as seen from 64-bit)
    /// </summary>
    private static readonly (RegistryRoot Root, string Path, bool Is32)[] ClsidRoots =
    {
        (RegistryRoot.CurrentUser, SoftwareClasses, false),
        (RegistryRoot.LocalMachine, SoftwareClasses, false),
        (RegistryRoot.LocalMachine, SoftwareClasses + @"\WOW6432Node", true),
    };
}
