/*
 * Builds a removal plan from an install monitor log. Plan walks the recorded added folders, files,
 * registry keys and values, services, scheduled tasks and firewall rules, and keeps only those
 * still present on the machine. They come back as removal items sharing one reason text, together
 * with a list of refused paths and why each was refused. Folders and keys are taken outermost
 * first, so nested entries fold into their parent, and the later file and value passes skip
 * anything already covered. Counts and Note are static helpers that render a log's change totals
 * and its truncation state as localised text.
 */
using Vallevan.Core.Localization;
using Vallevan.Core.Util;
using Vallevan.Windows.Removal;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.InstallMonitor;

/// <summary>
/// Turns what the install monitor recorded for a program into removal items: the files, folders,
/// registry keys and values, services, tasks and firewall rules the install added that are still
/// there. Anything a kept program still owns, or that sits in a protected place, is skipped.
/// </summary>
public sealed class InstallLogPlanner(IRemovalEnvironment env, RemovalSafety safety)
{
    /// <summary>
    /// Registry items under this root are marked as needing elevation, and services and firewall
    /// rules are always looked up here.
    /// </summary>
    const RegistryRoot LM = RegistryRoot.LocalMachine;

    /// <summary>
    /// Nothing is deleted here. Every existence check goes through env, so the plan reflects the
    /// machine at call time. programs is the current install list, used to protect folders of
    /// programs this log does not cover. tasks is the current scheduled task list, used to tell
    /// whether a logged task still exists.
    /// </summary>
    public (IReadOnlyList<RemovalItem> Items, IReadOnlyList<SkippedItem> Skipped) Plan(
        InstallLog log, RemovalTarget target, IReadOnlyList<InstalledProgram> programs, IReadOnlyList<ScheduledTaskRow> tasks)
    {
        var items = new List<RemovalItem>();
        var skipped = new List<SkippedItem>();
        // Every item gets this same reason. It names the log's primary program, or the target's
        // name when the log has no primary.
        var reason = L.T($"Kurulum izlemesi: {log.Primary?.DisplayName ?? target.DisplayName} kurulurken eklendi");
        // Programs this log does not cover and that have an install location become protected
        // folders. Trailing separators are trimmed so containment tests compare like with like:
        // "C:\Apps\Foo\" becomes "C:\Apps\Foo".
        var kept = programs.Where(p => !log.Covers(p) && !string.IsNullOrWhiteSpace(p.InstallLocation))
            .Select(p => new OwnedFolder(WinPath.Clean(p.InstallLocation).TrimEnd('\\', '/'), p.DisplayName, p.Id)).ToList();

        // The first matching rule wins. The order is: a root or system folder, then user content,
        // then Vallevan's own folder, then a kept program. A kept program matches when the path is
        // inside its folder or when its folder lies inside the path, since deleting the path would
        // take the program with it. Null means the path may be planned.
        string? Refusal(string path) =>
            safety.IsRootOrAncestorOfRoot(path) || safety.IsUnderSystemRoot(path) ? L.T("Windows klasörü")
            : safety.IsUserContent(path) ? L.T("Kullanıcının kendi klasörü")
            : safety.IsVallevan(path) ? L.T("Vallevan'ın klasörü")
            : kept.FirstOrDefault(k => RemovalSafety.IsSameOrInside(path, k.Path) || RemovalSafety.IsInside(k.Path, path)) is { } owner
                ? L.T($"Başka bir kurulu programın: {owner.ProgramName}") : null;

        // Folders first, outermost only; files inside a planned folder go with it.
        var folders = new List<string>();
        // Sorting by length puts a parent before its children. C:\A is planned first, and C:\A\B
        // is then skipped as already inside it.
        foreach (var dir in log.Changes.AddedDirectories.OrderBy(d => d.Length))
        {
            // Already-covered and vanished folders are dropped silently; they are not added to the
            // skipped list.
            if (folders.Any(f => RemovalSafety.IsSameOrInside(dir, f)) || !env.Files.DirectoryExists(dir)) continue;
            // A refused folder is not added to folders. Its logged children are therefore still
            // examined one by one, and each may be planned or refused on its own.
            if (Refusal(dir) is { } why) { skipped.Add(new SkippedItem(dir, why)); continue; }
            folders.Add(dir);
            // Size and file count are measured now, on disk, for display only.
            var (size, count) = env.Measure(dir);
            // Anything outside the user profile is marked as needing elevation.
            items.Add(new RemovalItem { Kind = RemovalItemKind.Folder, Location = dir, Path = dir, Reason = reason,
                SizeBytes = size, FileCount = count, RequiresElevation = !IsUserPath(dir) });
        }
        // Files need no ordering. They only have to avoid the folders planned above, which are
        // complete by this point.
        foreach (var file in log.Changes.AddedFiles)
        {
            if (folders.Any(f => RemovalSafety.IsInside(file.Path, f)) || !env.Files.FileExists(file.Path)) continue;
            if (Refusal(file.Path) is { } why) { skipped.Add(new SkippedItem(file.Path, why)); continue; }
            items.Add(new RemovalItem { Kind = RemovalItemKind.File, Location = file.Path, Path = file.Path, Reason = reason,
                SizeBytes = file.Size, FileCount = 1, RequiresElevation = !IsUserPath(file.Path) });
        }

        // Registry keys get the same outermost-first treatment as folders, but they only get an
        // existence check, not Refusal.
        var keys = new List<RegistryKeyRef>();
        foreach (var key in log.Changes.AddedKeys.OrderBy(k => k.Key.Length))
        {
            // Appending a backslash to both sides makes the prefix test respect key boundaries.
            // With "Software\Foo" planned, "Software\Foo\Bar\" starts with "Software\Foo\" and is
            // skipped. "Software\FooBar\" does not, so it is kept. The roots must match as well.
            if (keys.Any(k => k.Root == key.Root && (key.Key + "\\").StartsWith(k.Key + "\\", StringComparison.OrdinalIgnoreCase))) continue;
            if (!env.Registry.KeyExists(key.Root, key.Key)) continue;
            keys.Add(key);
            items.Add(new RemovalItem { Kind = RemovalItemKind.RegistryKey, Location = key.Display, Root = key.Root, Key = key.Key,
                Reason = reason, RequiresElevation = key.Root == LM });
        }
        foreach (var v in log.Changes.AddedValues)
        {
            // A value is skipped when its key equals a planned key or sits under one, because
            // removing that key removes the value too.
            if (keys.Any(k => k.Root == v.Root && (v.Key + "\\").StartsWith(k.Key + "\\", StringComparison.OrdinalIgnoreCase))) continue;
            if (!env.Registry.ValueExists(v.Root, v.Key, v.Name)) continue;
            items.Add(new RemovalItem { Kind = RemovalItemKind.RegistryValue, Location = RegistryRootNames.Display(v.Root, v.Key),
                Root = v.Root, Key = v.Key, ValueName = v.Name, Reason = reason, RequiresElevation = v.Root == LM });
        }

        // A logged service counts as still installed only while its key exists under the Services
        // branch. The item carries that key as well as the service name.
        foreach (var s in log.Changes.AddedServices.Where(s => env.Registry.KeyExists(LM, @"SYSTEM\CurrentControlSet\Services\" + s.Name)))
            items.Add(new RemovalItem { Kind = RemovalItemKind.Service,
                Location = string.IsNullOrEmpty(s.DisplayName) ? s.Name : s.DisplayName, Name = s.Name, Root = LM,
                Key = @"SYSTEM\CurrentControlSet\Services\" + s.Name, Reason = reason, RequiresElevation = true });
        // A task survives only if the current task list holds the same name, compared
        // case-insensitively.
        foreach (var t in log.Changes.AddedTasks.Where(t => tasks.Any(r => r.TaskName.Equals(t.Name, StringComparison.OrdinalIgnoreCase))))
            items.Add(new RemovalItem { Kind = RemovalItemKind.ScheduledTask, Location = t.Name, Name = t.Name, Reason = reason,
                RequiresElevation = true });
        // Each firewall rule is stored as a value under this key, named by the rule id. A rule
        // still exists exactly when that value does.
        const string rulesKey = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules";
        foreach (var r in log.Changes.AddedFirewallRules.Where(r => env.Registry.ValueExists(LM, rulesKey, r.Id)))
            items.Add(new RemovalItem { Kind = RemovalItemKind.FirewallRule, Location = string.IsNullOrEmpty(r.Name) ? r.Id : r.Name,
                Name = r.Id, Root = LM, Key = rulesKey, ValueName = r.Id, Reason = reason, RequiresElevation = true });

        return (items, skipped);
    }

    /// <summary>
    /// Only paths equal to or inside the user profile count as user paths; every other path is
    /// treated as needing elevation.
    /// </summary>
    private bool IsUserPath(string path) => RemovalSafety.IsSameOrInside(path, safety.Locations.Folders.UserProfile);

    /// <summary>"12 dosya (3,4 MB), 2 klasör, 5 kayıt defteri anahtarı…" — only the kinds present.</summary>
    public static string Counts(InstallChanges c)
    {
        // The file count takes the larger of the counter and the list length. With AddedFileCount
        // 12 and 10 listed files, the text shows 12, and the size comes from AddedBytes.
        var parts = new List<string>();
        if (c.AddedFileCount > 0 || c.AddedFiles.Count > 0)
            parts.Add(L.T($"{Math.Max(c.AddedFileCount, c.AddedFiles.Count)} dosya ({SizeFormatter.Format(c.AddedBytes)})"));
        // Every other kind is listed only when present, so a log with only two keys yields just
        // the key part.
        if (c.AddedDirectories.Count > 0) parts.Add(L.T($"{c.AddedDirectories.Count} klasör"));
        if (c.AddedKeys.Count > 0) parts.Add(L.T($"{c.AddedKeys.Count} kayıt defteri anahtarı"));
        if (c.AddedValues.Count > 0) parts.Add(L.T($"{c.AddedValues.Count} kayıt defteri değeri"));
        if (c.AddedServices.Count > 0) parts.Add(L.T($"{c.AddedServices.Count} hizmet"));
        if (c.AddedTasks.Count > 0) parts.Add(L.T($"{c.AddedTasks.Count} zamanlanmış görev"));
        if (c.AddedFirewallRules.Count > 0) parts.Add(L.T($"{c.AddedFirewallRules.Count} güvenlik duvarı kuralı"));
        // An empty set of changes gives the localised "no changes" text. Otherwise the parts are
        // joined with ", ".
        return parts.Count == 0 ? L.T("değişiklik yok") : string.Join(", ", parts);
    }

    /// <summary>
    /// The log's start time is shown as a local short date. A truncated log gets a text saying the
    /// scan fills in what the log left out.
    /// </summary>
    public static string Note(InstallLog log) => log.Truncated
        ? L.T($"Kurulum izlemesi kaydı kullanıldı ({log.StartedAt.ToLocalTime():d}); kayıt çok büyük olduğu için " +
            $"kısaltılmıştı, tarama bunu tamamlar.")
        : L.T($"Kurulum izlemesi kaydı kullanıldı ({log.StartedAt.ToLocalTime():d}): kurulumun eklediği her şey listelendi.");
}
