using Vallevan.Core.Localization;
using Vallevan.Windows.InstallMonitor;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Removal;

/// <summary>
/// Turns what the install monitor recorded while a program was installed into removal items: what the install
/// added and is still there, under the same safety rules as the leftover scan. Reads only.
/// </summary>
public sealed class InstallLogPlanner(IRemovalEnvironment env, RemovalSafety safety)
{
    private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
    private const string FirewallRulesKey = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules";

    public (IReadOnlyList<RemovalItem> Items, IReadOnlyList<SkippedItem> Skipped) Plan(
        InstallLog log, RemovalTarget target, IReadOnlyList<InstalledProgram> programs,
        IReadOnlyList<ScheduledTaskRow> tasks)
    {
        var items = new List<RemovalItem>();
        var skipped = new List<SkippedItem>();
        var c = log.Changes;
        var others = LeftoverScanner.Others(target, programs);
        var owned = new LeftoverScanner(env, safety).OwnedFolders(others);
        var reason = L.T($"Kurulum izlemesine göre kurulumla eklendi ({log.StartedAt.ToLocalTime():d})");
        var home = safety.Locations.Folders;

        // A path the install added may still be refused: a root, Windows, Vallevan's own, personal folders,
        // or a folder another installed program holds.
        string? Refusal(string path)
        {
            if (safety.IsRootOrAncestorOfRoot(path)) return L.T("Windows'un ya da kullanıcı profilinin temel klasörü.");
            if (safety.IsUnderSystemRoot(path)) return L.T("Windows klasörünün içinde.");
            if (safety.IsVallevan(path)) return L.T("Vallevan'ın kendi klasörü.");
            if (safety.IsUserContent(path)) return L.T("Belgeler, Resimler, Masaüstü gibi kişisel bir klasörün içinde.");
            return owned.FirstOrDefault(o => RemovalSafety.IsSameOrInside(o.Path, path) || RemovalSafety.IsInside(path, o.Path)) is { } other
                ? L.T($"Başka bir kurulu programın klasörü: {other.ProgramName}")
                : null;
        }

        bool Elevated(string path) => !RemovalSafety.IsSameOrInside(path, home.UserProfile);

        foreach (var dir in c.AddedDirectories.Where(env.Files.DirectoryExists))
        {
            if (Refusal(dir) is { } why) { skipped.Add(new SkippedItem(dir, why)); continue; }
            var (bytes, count) = env.Measure(dir);
            items.Add(new RemovalItem
            {
                Kind = RemovalItemKind.Folder, Location = dir, Path = dir, Reason = reason,
                RequiresElevation = Elevated(dir), PerUser = !Elevated(dir), SizeBytes = bytes, FileCount = count,
            });
        }

        foreach (var file in c.AddedFiles.Where(f => env.Files.FileExists(f.Path)))
        {
            if (Refusal(file.Path) is { } why) { skipped.Add(new SkippedItem(file.Path, why)); continue; }
            var kind = WinPath.Extension(file.Path) == ".lnk" ? RemovalItemKind.Shortcut : RemovalItemKind.File;
            items.Add(new RemovalItem
            {
                Kind = kind, Location = file.Path, Path = file.Path, Reason = reason,
                RequiresElevation = Elevated(file.Path), PerUser = !Elevated(file.Path), SizeBytes = file.Size, FileCount = 1,
            });
        }

        // Another program's uninstall key (or anything under it) stays, as do structural key names.
        bool OthersKey(RegistryRoot root, string key) => others.Any(o => o.Root == root
            && (key.Equals(o.Key, StringComparison.OrdinalIgnoreCase) || key.StartsWith(o.Key + "\\", StringComparison.OrdinalIgnoreCase)));

        foreach (var k in c.AddedKeys.Where(k => env.Registry.KeyExists(k.Root, k.Key)))
        {
            if (LeftoverScanner.IsProtectedKeyName(WinPath.FileName(k.Key)) || OthersKey(k.Root, k.Key))
            {
                skipped.Add(new SkippedItem(k.Display, L.T("Ortak ya da başka bir programa ait kayıt defteri anahtarı.")));
                continue;
            }
            items.Add(new RemovalItem
            {
                Kind = RemovalItemKind.RegistryKey, Location = k.Display, Root = k.Root, Key = k.Key, Reason = reason,
                RequiresElevation = k.Root == RegistryRoot.LocalMachine, PerUser = k.Root == RegistryRoot.CurrentUser,
            });
        }

        // A value is taken only while it still holds what the install wrote.
        foreach (var v in c.AddedValues.Where(v => env.Registry.GetString(v.Root, v.Key, v.Name) == v.Data))
        {
            if (OthersKey(v.Root, v.Key)) continue;
            items.Add(new RemovalItem
            {
                Kind = RemovalItemKind.RegistryValue, Location = RegistryRootNames.Display(v.Root, v.Key), Root = v.Root,
                Key = v.Key, ValueName = v.Name, Reason = reason,
                RequiresElevation = v.Root == RegistryRoot.LocalMachine, PerUser = v.Root == RegistryRoot.CurrentUser,
            });
        }

        foreach (var s in c.AddedServices.Where(s => env.Registry.KeyExists(RegistryRoot.LocalMachine, ServicesKey + "\\" + s.Name)))
        {
            if (Rules.ServiceRules.IsProtected(s.Name)) continue;
            items.Add(new RemovalItem
            {
                Kind = RemovalItemKind.Service,
                Location = string.IsNullOrWhiteSpace(s.DisplayName) || s.DisplayName.StartsWith('@') ? s.Name : $"{s.Name} ({s.DisplayName.Trim()})",
                Name = s.Name, Root = RegistryRoot.LocalMachine, Key = ServicesKey + "\\" + s.Name, Reason = reason, RequiresElevation = true,
            });
        }

        foreach (var t in c.AddedTasks.Where(t => tasks.Any(r => r.TaskName.Equals(t.Name, StringComparison.OrdinalIgnoreCase))))
            items.Add(new RemovalItem
            {
                Kind = RemovalItemKind.ScheduledTask, Location = t.Name, Name = t.Name, Reason = reason, RequiresElevation = true,
            });

        foreach (var r in c.AddedFirewallRules.Where(r => env.Registry.ValueExists(RegistryRoot.LocalMachine, FirewallRulesKey, r.Id)))
            items.Add(new RemovalItem
            {
                Kind = RemovalItemKind.FirewallRule,
                Location = string.IsNullOrWhiteSpace(r.Name) || r.Name.StartsWith('@') ? WinPath.FileName(r.Application) : r.Name,
                Name = r.Id, Root = RegistryRoot.LocalMachine, Key = FirewallRulesKey, ValueName = r.Id, Reason = reason, RequiresElevation = true,
            });

        return (items, skipped);
    }

    /// <summary>A short count of what an install added, e.g. "2 klasör, 14 dosya, 3 kayıt defteri anahtarı".</summary>
    public static string Counts(InstallChanges c)
    {
        var parts = new List<string>();
        void Part(int n, string text) { if (n > 0) parts.Add(text); }
        Part(c.AddedDirectories.Count, L.T($"{c.AddedDirectories.Count} klasör"));
        Part(c.AddedFileCount, L.T($"{c.AddedFileCount} dosya"));
        Part(c.AddedKeys.Count, L.T($"{c.AddedKeys.Count} kayıt defteri anahtarı"));
        Part(c.AddedValues.Count, L.T($"{c.AddedValues.Count} kayıt defteri değeri"));
        Part(c.AddedServices.Count, L.T($"{c.AddedServices.Count} servis"));
        Part(c.AddedTasks.Count, L.T($"{c.AddedTasks.Count} zamanlanmış görev"));
        Part(c.AddedFirewallRules.Count, L.T($"{c.AddedFirewallRules.Count} güvenlik duvarı kuralı"));
        return parts.Count == 0 ? L.T("değişiklik yok") : string.Join(", ", parts);
    }

    /// <summary>The plan's note when an install log took part in it.</summary>
    public static string Note(InstallLog log) =>
        L.T($"Bu program Vallevan izlerken kuruldu ({log.StartedAt.ToLocalTime():g}); kurulumun eklediği ve hâlâ duran öğeler de listede: {Counts(log.Changes)}.")
        + (log.Truncated ? " " + L.T("Kayıt sınırda kesildi; bazı eklemeler kayıtta olmayabilir.") : "");
}
