using Vallevan.Core.Localization;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Removal;

/// <summary>The Explorer context-menu entry: one verb that hands the right-clicked item to Vallevan for a guided
/// removal. It is registered per user under the shell key of each supported class.</summary>
public static class ExplorerVerb
{
    /// <summary>The stable verb name.</summary>
    public const string VerbName = "VallevanIleKaldir";

    /// <summary>Every shell class that gets the verb: shortcuts, executables and folders.</summary>
    public static readonly string[] Classes = ["lnkfile", "exefile", "Directory"];

    /// <summary>
    /// The verb is written under the current user's classes only, so no elevation is needed and
    /// other users are unaffected.
    /// </summary>
    private const RegistryRoot Root = RegistryRoot.CurrentUser;

    /// <summary>The menu text, passed through the UI localization.</summary>
    public static string MenuText => L.T("Vallevan ile kaldır");

    /// <summary>The verb key for one class, e.g. <c>Software\Classes\exefile\shell\VallevanIleKaldir</c>.</summary>
    public static string KeyFor(string cls) => $@"Software\Classes\{cls}\shell\{VerbName}";

    /// <summary>The command subkey for one class, e.g. <c>...\VallevanIleKaldir\command</c>.</summary>
    public static string CommandKeyFor(string cls) => KeyFor(cls) + @"\command";

    /// <summary>The command line: <c>"exe" --vallevan-ile-kaldir "%1"</c>.</summary>
    public static string Command(string exe) =>
        $"\"{exe}\" --vallevan-ile-kaldir \"%1\"";

    /// <summary>The Icon value: the installed icon file when one is given, else the installed <c>vallevan.exe</c>
    /// itself (whose embedded icon Explorer can read) so the entry is never iconless.</summary>
    public static string Icon(string exe, string icon) =>
        string.IsNullOrWhiteSpace(icon) ? $"\"{exe}\"" : icon;

    /// <summary>The full value set for one class: label, icon and the single-select flag on the verb key, and the
    /// command. <paramref name="exe"/> and <paramref name="icon"/> are the installed ones.</summary>
    public static IReadOnlyList<(string Key, string Name, string Data)> Values(string cls, string exe, string icon) =>
    [
        (KeyFor(cls), "", MenuText),
        (KeyFor(cls), "Icon", Icon(exe, icon)),
        // Single: one item per invocation, by design.
        (KeyFor(cls), "MultiSelectModel", "Single"),
        (CommandKeyFor(cls), "", Command(exe))
    ];

    /// <summary>True when every class already carries exactly these values — the idempotency check, so repeated
    /// syncs change nothing in the registry.</summary>
    public static bool IsRegistered(IRegistry registry, string exe, string icon) =>
        Classes.All(c => Values(c, exe, icon).All(v =>
            registry.GetString(RegistryRoot.CurrentUser, v.Key, v.Name) == v.Data));

    /// <summary>True when ANY class carries the verb key — stale or foreign registrations included, whatever
    /// command line they store.</summary>
    public static bool AnyRegistered(IRegistry registry) =>
        Classes.Any(c => registry.KeyExists(RegistryRoot.CurrentUser, KeyFor(c)));

    /// <summary>Converges the verb state onto the installed product: writes the full set when
    /// <paramref name="enabled"/>, removes every class's verb key tree when not. Idempotent: only values that
    /// differ are written. Returns what the apply actually did (<see cref="VerbSyncResult.Unchanged"/> when
    /// nothing changed).</summary>
    public static VerbSyncResult Sync(IRegistry registry, bool enabled, string exe, string icon)
    {
        // Disabling never writes anything; the result is Removed only when at least one verb key
        // actually existed.
        if (!enabled)
            return Unregister(registry) ? VerbSyncResult.Removed : VerbSyncResult.Unchanged;

        // Stays false when every value already matches, so a repeated sync reports Unchanged and
        // the registry is left untouched.
        var changed = false;
        foreach (var cls in Classes)
            foreach (var (key, name, data) in Values(cls, exe, icon))
                if (registry.GetString(RegistryRoot.CurrentUser, key, name) != data)
                {
                    // Only differing values are written; a value that matches is skipped, so a
                    // partial earlier registration is completed rather than rewritten.
                    registry.SetValue(RegistryRoot.CurrentUser, key, name, data, RegistryValueType.String);
                    changed = true;
                }

        // Registered means at least one value was written in this pass, not that the verb was
        // absent before.
        return changed ? VerbSyncResult.Registered : VerbSyncResult.Unchanged;
    }

    /// <summary>Removes the verb from every class. True when a verb key was actually removed.</summary>
    public static bool Unregister(IRegistry registry)
    {
        // Deleting whole key trees also removes the command subkey and any foreign values under
        // the verb key.
        var any = false;
        foreach (var cls in Classes)
            if (registry.KeyExists(RegistryRoot.CurrentUser, KeyFor(cls)))
            {
                registry.DeleteKeyTree(RegistryRoot.CurrentUser, KeyFor(cls));
                any = true;
            }

        return any;
    }

    /// <summary>Which executable the verb's command line should point at: the installed one whenever it exists;
    /// otherwise the running process, but only when its file name is <c>vallevan.exe</c>; otherwise null.</summary>
    public static string? ChooseExecutable(string? processPath, string installedExe, Func<string, bool> fileExists)
    {
        // The installed executable wins even when this process runs from elsewhere, so the menu
        // keeps working after a portable copy exits.
        if (fileExists(installedExe))
            return installedExe;

        // A null or blank process path cannot be checked by name, so no command line is produced.
        if (string.IsNullOrWhiteSpace(processPath))
            return null;

        // Only a process named vallevan.exe may be registered; any other host, such as a test runner,
        // yields null.
        return WinPath.NameEquals(processPath, "vallevan.exe") ? processPath : null;
    }
}
