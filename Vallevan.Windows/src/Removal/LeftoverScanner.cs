/*
 * Finds what an uninstalled program left behind and returns it as a RemovalPlan; nothing is
 * deleted here. ScanAsync reads the installed-program list once, works out name forms and owned
 * folders for every other program, then picks vetted install folders (anchors). Folder, shortcut,
 * registry, service, firewall, task and process checks then test paths against those anchors, or
 * test names against the target's name forms. Every stage writes into one Collector created per
 * scan, and Normalize turns its contents into the final plan. Processes runs last because it reads
 * the folder items the earlier stages collected.
 */
namespace Vallevan.Windows.Removal;

using Vallevan.Core;
using Vallevan.Core.Localization;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;

// "Izini birak" sonrasi artiklari bulur. Her sey raporlanir, hicbiri kendi basina silinmez; silme
// kullanicinin onayladigi secime baglidir. Bulma kurali: yalniz yol bir kurulum klasorune ya da o
// klasorun altina ya da acikca programa ait bir adi tasiyorsa madde olur; ortak yola bakan hicbir
// kural yok.
public sealed class LeftoverScanner
{
    /// <summary>
    /// Short aliases for the two hives, used in the hive and key tables below.
    /// </summary>
    private const RegistryRoot CU = RegistryRoot.CurrentUser;
    private const RegistryRoot LM = RegistryRoot.LocalMachine;

    /// <summary>
    /// Hive and key pairs that NameKeys enumerates for product and publisher keys. The order
    /// matters: portable targets use only the first entry (Software under the current user).
    /// </summary>
    private static readonly (RegistryRoot Root, string Key)[] SoftwareRoots =
    {
        (CU, @"Software"),
        (LM, @"Software"),
        (LM, @"Software\WOW6432Node")
    };

    // Yazilim kokundeki yapisal alt anahtarlar. Boyle bir ada sahip bir urun kaydi pratikte hic
    // yoktur; buraya eklenince "Microsoft" gibi sistem anahtarlarini yanlislikla silme riski de kalkar.
    private static readonly HashSet<string> StructuralKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "Classes", "Clients", "Policies", "RegisteredApplications", "WOW6432Node",
        "Microsoft", "Windows", "ODBC", "Khronos", "Partner", "Setup", "System", "Description",
        "Hardware", "SAM", "Security", "DefaultUserEnvironment", "AppDataLow", "JavaSoft"
    };

    // Dosya uzantisi / URL semasi anahtarlari; programin adiyla anilsa bile silinemez.
    private static readonly HashSet<string> SystemClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "*", "AllFilesystemObjects", "Directory", "Drive", "Folder", "lnkfile", "exefile", "batfile",
        "cmdfile", "comfile", "piffile", "scrfile", "regfile", "txtfile", "htmlfile", "mhtmlfile", "xmlfile",
        "http", "https", "ftp", "mailto", "file", "Unknown", "InternetShortcut", "Network", "Printers",
        "DesktopBackground", "LibraryFolder", "SystemFileAssociations", "Applications", "CLSID", "Interface", "TypeLib",
        "AppID", "Wow6432Node", "Installer", "Local Settings", "MIME", "Protocols", "AudioCD", "DVD",
        "CompressedFolder", "dllfile", "sysfile", "inffile", "inifile",
        "JSFile", "VBSFile", "WSFFile", "JSEFile", "VBEFile", "WSHFile", "ps1file",
        "Msi.Package", "Msi.Patch", "Paint.Picture", "SearchFolder",
        "Shell", "ShellEx", "Stack", "NetServer", "NetShare", "VirtualStore", "ActiveSetup"
    };

    /// <summary>
    /// IsSystemClass tests these as case-insensitive prefixes, so a class named "MS-Foo" or
    /// "Windows.Bar" is skipped even though neither is in SystemClasses.
    /// </summary>
    private static readonly string[] SystemClassPrefixes =
    {
        "ms-", "microsoft.", "windows.", "appx", "msi.", "wmp", "ie.", "search", "cab", "zip"
    };

    // Kabuk uzantisi girdilerinin tasindigi anahtarlar.
    private static readonly string[] ShellExtensionScopes =
    {
        @"*", @"AllFilesystemObjects", @"Directory", @"Directory\Background",
        @"Folder", @"Drive", @"lnkfile", @"exefile", @"DesktopBackground"
    };

    /// <summary>
    /// The scanner's reads of the file system, registry, shortcuts, scheduled tasks and processes
    /// are made through this environment.
    /// </summary>
    private readonly IRemovalEnvironment _env;
    /// <summary>
    /// Supplies the folder rejection rules (CheckFolder, root and system-root tests) and the known
    /// folder locations used throughout the scan.
    /// </summary>
    private readonly RemovalSafety _safety;

    /// <summary>
    /// Only these two references are stored. Per-scan results live in a Collector local to
    /// ScanAsync, so one instance can run several scans.
    /// </summary>
    public LeftoverScanner(IRemovalEnvironment env, RemovalSafety safety)
    {
        _env = env;
        _safety = safety;
    }

    // Tarama sonucunu plan olarak verir; burada hicbir sey silinmez.
    public async Task<RemovalPlan> ScanAsync(
        RemovalTarget target, CancellationToken ct, IProgress<string>? progress = null)
    {
        // Gathers items and skipped locations from every stage; duplicates by Id or by location
        // are ignored as they arrive.
        var collector = new Collector();

        var programs = _env.ReadPrograms();
        // Others leaves out the target and its parent or child uninstall entries, so the target's
        // own components don't count as other owners of its folders or names.
        var others = Others(target, programs);
        var otherFolders = OwnedFolders(others);
        // Name forms of every other program, used later to detect folder or key names that would
        // also match another installed program.
        var otherNames = others.Select(p => NameForms.For(p, p.InstallLocation)).ToList();
        var names = NamesOf(target);

        // Store packages take a separate path: only the package data folder is looked for, and
        // none of the anchor, registry, task or process stages run.
        if (target.Kind == RemovalTargetKind.StoreApp)
        {
            StoreLeftovers(target, collector);
            return Finish(collector);
        }

        // progress may be null; each stage label is reported only when a receiver was passed.
        progress?.Report(L.T("Programın klasörleri"));
        // Anchors can include folders that no longer exist. They still serve as path targets for
        // shortcuts and registry entries, and EmptyFolders inspects their parents.
        var anchors = Anchors(target, names, otherFolders, collector);

        // Only anchors still present on disk become folder items; the label depends on whether the
        // target is portable.
        foreach (var anchor in anchors.Where(_env.Files.DirectoryExists))
        {
            collector.Add(FolderItem(anchor, target.Kind == RemovalTargetKind.Portable
                ? L.T("Taşınabilir programın klasörü")
                : L.T("Programın kurulum klasörü")));
        }

        // Runs after the anchors are known: NameFolders ignores anything inside an anchor, and
        // EmptyFolders needs the list of anchors that are already gone.
        NameFolders(target, names, otherNames, otherFolders, anchors, collector);
        EmptyFolders(names, anchors, otherFolders, collector);

        // Cancellation is checked only between stages. Apart from scheduled tasks, which receive
        // the token, a stage runs to the end once started.
        ct.ThrowIfCancellationRequested();
        var targetFiles = TargetFiles(target);
        progress?.Report(L.T("Kısayollar"));
        Shortcuts(target, anchors, targetFiles, collector);

        ct.ThrowIfCancellationRequested();
        progress?.Report(L.T("Kayıt defteri"));
        // Uninstall keys exist only for targets backed by an InstalledProgram entry.
        if (target.Program is not null)
        {
            UninstallKeys(target.Program, programs, collector);
        }

        NameKeys(target, names, others, otherNames, collector);
        // The stages in this block accept an entry only when its path resolves into an anchor.
        // With no anchors they could match nothing, so they are skipped entirely.
        if (anchors.Count > 0)
        {
            AppPaths(anchors, collector);
            RunValues(anchors, collector);
            ClassesAndCom(anchors, collector);

            ct.ThrowIfCancellationRequested();
            progress?.Report(L.T("Servisler ve güvenlik duvarı"));
            Services(anchors, collector);
            FirewallRules(anchors, collector);

            progress?.Report(L.T("Zamanlanmış görevler"));
            await ScheduledTasksAsync(anchors, collector, ct).ConfigureAwait(false);
        }

        // Runs after every other stage so the folder items they added widen the set of folders
        // checked for running processes.
        Processes(collector, anchors);

        return Finish(collector);
    }

    // Kaldirilan program ve ona bagli alt/ust kurulum kayitlari disindaki programlar.
    public static IReadOnlyList<InstalledProgram> Others(RemovalTarget target, IReadOnlyList<InstalledProgram> programs)
    {
        // With no InstalledProgram behind the target there is nothing to exclude, and the full
        // list is returned as is.
        if (target.Program is not { } self)
        {
            return programs;
        }

        // Three exclusions: the same Id, any child whose ParentKeyName is the target's KeyName,
        // and the target's own parent. Example: target "Tool" with parent "Suite" drops "Tool",
        // "Suite" and every entry whose parent is "Tool".
        return programs.Where(p =>
                !p.Id.Equals(self.Id, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(p.ParentKeyName, self.KeyName, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(self.ParentKeyName, p.KeyName, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    // Kaldirilan programdan baska programlarin tuttugu klasorler.
    public IReadOnlyList<OwnedFolder> OwnedFolders(IEnumerable<InstalledProgram> programs)
    {
        // Folders are found with strict: false, a looser search than the strict one Anchors uses
        // for the target itself.
        var result = new List<OwnedFolder>();
        foreach (var program in programs)
        {
            foreach (var (folder, _) in ProgramFolders.Of(program, _env.Files, strict: false))
            {
                // A root, an ancestor of a root, or a path under the system root is not recorded
                // as owned by another program.
                if (_safety.IsRootOrAncestorOfRoot(folder) || _safety.IsUnderSystemRoot(folder))
                {
                    continue;
                }

                result.Add(new OwnedFolder(folder, program.DisplayName, program.Id));
            }
        }

        return result;
    }

    // ---------------------------------------------------------------- Isim terimleri

    private ProgramNames NamesOf(RemovalTarget target) => target.Kind switch
    {
        RemovalTargetKind.Installed => NameForms.For(target.Program!, target.Program!.InstallLocation),
        RemovalTargetKind.StoreApp => NameForms.ForPackage(target.Package!.Name),
        _ => NameForms.ForPortable(target.PortableFolder!,
            target.PortableExe is null ? null : WinPath.FileName(target.PortableExe))
    };

    // ---------------------------------------------------------------- Kurulum klasorleri

    // Guvenlik denetiminden gecmis kurulum klasorleri.
    private List<string> Anchors(RemovalTarget target, ProgramNames names,
        IReadOnlyList<OwnedFolder> otherFolders, Collector collector)
    {
        // Candidates paired with their origin, which CheckFolder uses when judging each one.
        var raw = new List<(string Path, FolderOrigin Origin)>();

        // A portable target contributes only its chosen folder. An installed program contributes
        // the folders found by the strict ProgramFolders search.
        if (target.Kind == RemovalTargetKind.Portable)
        {
            raw.Add((target.PortableFolder!, FolderOrigin.Portable));
        }
        else if (target.Program is { } program)
        {
            raw.AddRange(ProgramFolders.Of(program, _env.Files, strict: true)
                .Select(d => (d.Item1, FolderOrigin.Declared)));
        }

        var keep = new List<string>();
        foreach (var (path, origin) in raw)
        {
            // CheckFolder returns null when the folder passes and a reason text when it is
            // rejected.
            var why = _safety.CheckFolder(path, origin, names, otherFolders);
            if (why is not null)
            {
                // Reddedilen klasor atlanir ve raporda gorunur.
                if (_env.Files.DirectoryExists(path))
                {
                    // The rejection is recorded only when the folder exists, so the report doesn't
                    // list paths that aren't on disk.
                    collector.Skip(path, why);
                }

                continue;
            }

            // Kurulum klasoru olarak kayitli ama programa baglanamayan klasor kullanilmaz.
            if (origin == FolderOrigin.Declared
                && target.Program is { } owner && !BelongsToProgram(path, owner))
            {
                // Same rule as above: a missing folder is dropped without a skip entry.
                if (_env.Files.DirectoryExists(path))
                {
                    collector.Skip(path, L.T(
                        "Kurulum klasörü olarak kayıtlı ama adı programla ilişkilendirilemedi ve içinde programın dosyası yok."));
                }

                continue;
            }

            // keep can still hold nested paths at this point. The filter below turns C:\A and
            // C:\A\B into just C:\A, and Distinct then folds paths that differ only by case.
            keep.Add(path);
        }

        // Birbirinin icindeki adaylardan yalniz distaki tutulur.
        return keep
            .Where(a => !keep.Any(o => !ReferenceEquals(o, a) && RemovalSafety.IsInside(a, o)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // Kayitta bir klasor olarak geciyor olmak onun BU programa ait oldugunu kanitlamaz. Klasorun adi
    // programin adlariyla ortak bir anlamli terim tasiyorsa, icinde programin bildirilmis bir dosyasi
    // varsa ya da adi kayit anahtarinin adi veya bir GUID ise programa ait sayilir.
    public bool BelongsToProgram(string dir, InstalledProgram p)
    {
        // Trailing backslashes are trimmed first so "C:\Foo\" yields "Foo" instead of an empty
        // leaf.
        var leaf = WinPath.FileName(dir.TrimEnd('\\'));
        var names = Meaningful(p.DisplayName).Concat(Meaningful(p.KeyName)).ToHashSet(StringComparer.Ordinal);
        // Publisher tokens are removed so a folder named only after the publisher doesn't count.
        // If a display name yields Acme and Editor and the publisher yields Acme, only Editor is
        // matched; if nothing is left after removal, the full set is used.
        var owners = names.Except(Meaningful(p.Publisher)).ToHashSet(StringComparer.Ordinal);
        if (owners.Count > 0)
        {
            names = owners;
        }

        foreach (var token in Meaningful(leaf))
        {
            foreach (var name in names)
            {
                // A match is an exact token, or containment when the contained side has at least
                // four characters. "edit" inside "editor" counts; a three-letter name must match a
                // token exactly.
                if (token == name || (name.Length >= 4 && token.Contains(name, StringComparison.Ordinal))
                    || (token.Length >= 4 && name.Contains(token, StringComparison.Ordinal)))
                {
                    return true;
                }
            }
        }

        // Programin kendi dosyalarini tasiyan klasor.
        if (ProgramFolders.Files(p, _env.Files).Any(f => RemovalSafety.IsSameOrInside(f, dir)))
        {
            return true;
        }

        // Klasor adi kayit anahtarinin adiyla ayni ya da bir GUID.
        var trimmed = leaf.Trim();
        // Compared case-insensitively after trimming whitespace on both sides.
        if (trimmed.Equals(p.KeyName.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Only the braced form counts: the leaf must begin with '{', and the braces are trimmed
        // before parsing. A bare GUID leaf returns false.
        return trimmed.StartsWith('{') && Guid.TryParse(trimmed.Trim('{', '}'), out _);
    }

    /// <summary>
    /// Tokenizes the text and keeps only tokens NameForms judges meaningful, in an ordinal set;
    /// null text goes through LeftoverMatcher.Tokens unchanged.
    /// </summary>
    private static HashSet<string> Meaningful(string? text) =>
        LeftoverMatcher.Tokens(text).Where(NameForms.IsMeaningfulToken).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The exact files used by Shortcuts to match a shortcut target: the portable executable if
    /// set, plus the program's declared files outside the system root.
    /// </summary>
    private List<string> TargetFiles(RemovalTarget target)
    {
        var files = new List<string>();
        if (target.PortableExe is not null)
        {
            files.Add(target.PortableExe);
        }

        if (target.Program is { } program)
        {
            // Sistem klasorundeki dosyalar hedef sayilmaz.
            files.AddRange(ProgramFolders.Files(program, _env.Files).Where(f => !_safety.IsUnderSystemRoot(f)));
        }

        return files;
    }

    // Ada gore klasor aranan kokler; tasinabilir programlarda yalniz kullanici veri klasorleri.
    private IEnumerable<(string Root, bool Machine)> NameRoots(RemovalTarget target)
    {
        // Blank or repeated roots can be yielded here; NameFolders drops them.
        var known = _safety.Locations.Folders;
        if (target.Kind != RemovalTargetKind.Portable)
        {
            yield return (known.ProgramFiles, true);
            yield return (known.ProgramFilesX86, true);
            yield return (known.ProgramData, true);
            yield return (_safety.Locations.UserPrograms, false);
        }

        yield return (known.RoamingAppData, false);
        yield return (known.LocalAppData, false);
        yield return (_safety.Locations.LocalLow, false);
    }

    // Kokun altinda urun adini tasiyan klasorler ya da uretici klasorunun altinda urun adini tasiyanlar.
    private void NameFolders(RemovalTarget target, ProgramNames names, IReadOnlyList<ProgramNames> otherNames,
        IReadOnlyList<OwnedFolder> otherFolders, IReadOnlyList<string> anchors, Collector collector)
    {
        // With no name forms there is nothing to compare folder names against.
        if (names.IsEmpty)
        {
            return;
        }

        // Roots are compared after normalization, so two known folders that resolve to the same
        // path are scanned only once.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (root, _) in NameRoots(target))
        {
            if (string.IsNullOrWhiteSpace(root) || !seen.Add(LeftoverMatcher.NormalizePath(root)))
            {
                continue;
            }

            foreach (var dir in _env.ListDirectories(root))
            {
                var name = WinPath.FileName(dir.TrimEnd('\\', '/'));
                // A product-name match is considered directly. A publisher-name match leads one
                // level down, to children that carry the product name.
                if (names.MatchesProduct(name))
                {
                    // The first other program whose product forms also match this name. Its
                    // presence makes ConsiderNameFolder skip the folder instead of listing it.
                    var ambiguous = otherNames.FirstOrDefault(o => o.MatchesProduct(name));
                    ConsiderNameFolder(dir, L.T($"Klasör adı programın adıyla aynı: {name}"),
                        ambiguous, names, otherFolders, anchors, collector);
                }
                else if (names.MatchesPublisher(name))
                {
                    foreach (var child in _env.ListDirectories(dir))
                    {
                        var childName = WinPath.FileName(child.TrimEnd('\\', '/'));
                        if (!names.MatchesUnderPublisher(childName))
                        {
                            continue;
                        }

                        // Under a publisher folder, ambiguity needs a shared publisher as well as
                        // a matching name.
                        var ambiguous = AmbiguousUnderPublisher(childName, names, otherNames);
                        ConsiderNameFolder(child, L.T($"Üreticinin klasöründe programın adı: {name}\\{childName}"),
                            ambiguous, names, otherFolders, anchors, collector);
                    }
                }
            }
        }
    }

    // Ayni ureticiyi paylasan ve bu alt adi da tasiyan baska bir kurulu program.
    private static ProgramNames? AmbiguousUnderPublisher(string child, ProgramNames names,
        IReadOnlyList<ProgramNames> otherNames)
    {
        // Another program counts when its publisher forms overlap the target's and one of its
        // under-publisher forms equals the normalized child name or starts with it. A child
        // normalizing to "edit" is ambiguous if another program by that publisher has the form
        // "editpro".
        var normalized = NameForms.Normalize(child);
        return otherNames.FirstOrDefault(o => o.Publisher.Overlaps(names.Publisher)
            && o.UnderPublisher.Any(f => f == normalized || f.StartsWith(normalized, StringComparison.Ordinal)));
    }

    private void ConsiderNameFolder(string dir, string reason, ProgramNames? ambiguous, ProgramNames names,
        IReadOnlyList<OwnedFolder> otherFolders, IReadOnlyList<string> anchors, Collector collector)
    {
        // A folder at or under an anchor is already covered by the anchor's own item, so it is
        // left out without a skip entry.
        if (anchors.Any(a => RemovalSafety.IsSameOrInside(dir, a)))
        {
            return;
        }

        // Ambiguity is tested before CheckFolder, so an ambiguous folder is reported with the
        // ambiguity reason even if CheckFolder would also reject it.
        if (ambiguous is not null)
        {
            collector.Skip(dir, L.T("Adı başka bir kurulu programın adıyla da eşleşiyor."));
            return;
        }

        var why = _safety.CheckFolder(dir, FolderOrigin.NameMatch, names, otherFolders);
        if (why is not null)
        {
            collector.Skip(dir, why);
            return;
        }

        // Only folders that pass every check become items, labelled with the reason that matched.
        collector.Add(FolderItem(dir, reason));
    }

    // Programin klasorleri gidince bos kalan ust klasorler ve Baslat menusunde bos kalan klasorler.
    private void EmptyFolders(ProgramNames names, IReadOnlyList<string> anchors,
        IReadOnlyList<OwnedFolder> otherFolders, Collector collector)
    {
        // A folder relates to the target when its leaf name matches either the product or the
        // publisher forms.
        bool Relates(string dir)
        {
            var clean = WinPath.FileName(dir.TrimEnd('\\'));
            return names.MatchesProduct(clean) || names.MatchesPublisher(clean);
        }

        void Consider(string dir, string reason)
        {
            // Non-empty folders and folders with unrelated names are dropped without any skip
            // entry.
            if (!_env.IsEmptyDirectory(dir) || !Relates(dir))
            {
                return;
            }

            var why = _safety.CheckFolder(dir, FolderOrigin.NameMatch, names, otherFolders);
            // A CheckFolder rejection is overridden only for folders inside the two Start menu
            // program roots; any other rejected folder is dropped silently.
            if (why is not null && !IsShortcutFolder(dir))
            {
                return;
            }

            // Even a Start menu folder is dropped when it is a root, an ancestor of a root or
            // under the system root.
            if (_safety.IsRootOrAncestorOfRoot(dir) || _safety.IsUnderSystemRoot(dir))
            {
                return;
            }

            collector.Add(FolderItem(dir, reason));
        }

        // Only anchors already gone are considered. If C:\Program Files\Acme\Editor was removed
        // and C:\Program Files\Acme is now empty, that parent is considered here.
        foreach (var anchor in anchors.Where(a => !_env.Files.DirectoryExists(a)))
        {
            var parent = WinPath.DirectoryName(anchor);
            // DirectoryName gives null for a drive root, which has no parent to consider.
            if (parent is not null)
            {
                Consider(parent, L.T("Programın klasörü gitti, üst klasörü boş kaldı"));
            }
        }

        var known = _safety.Locations.Folders;
        // Only the direct subfolders of the per-user and all-users Start menu program folders are
        // examined.
        foreach (var root in new[] { known.StartMenuPrograms, known.CommonStartMenuPrograms })
        {
            foreach (var dir in _env.ListDirectories(root))
            {
                Consider(dir, L.T("Başlat menüsünde programın boş kalan klasörü"));
            }
        }
    }

    private bool IsShortcutFolder(string dir)
    {
        var known = _safety.Locations.Folders;
        return RemovalSafety.IsInside(dir, known.StartMenuPrograms)
               || RemovalSafety.IsInside(dir, known.CommonStartMenuPrograms);
    }

    /// <summary>
    /// Builds a folder item and measures its size and file count through the environment at scan
    /// time.
    /// </summary>
    private RemovalItem FolderItem(string dir, string reason)
    {
        var known = _safety.Locations.Folders;
        // Elevation is required under either Program Files folder, under ProgramData or under the
        // system root. PerUser is set separately, from the user profile test.
        var protectedHome =
            RemovalSafety.IsSameOrInside(dir, known.ProgramFiles)
            || RemovalSafety.IsSameOrInside(dir, known.ProgramFilesX86)
            || RemovalSafety.IsSameOrInside(dir, known.ProgramData)
            || _safety.IsUnderSystemRoot(dir);
        var (bytes, files) = _env.Measure(dir);

        return new RemovalItem
        {
            Kind = RemovalItemKind.Folder,
            Location = dir,
            Path = dir,
            Reason = reason,
            RequiresElevation = protectedHome,
            PerUser = RemovalSafety.IsSameOrInside(dir, known.UserProfile),
            SizeBytes = bytes,
            FileCount = files
        };
    }

    // ---------------------------------------------------------------- Store artiklari

    private void StoreLeftovers(RemovalTarget target, Collector collector)
    {
        // The per-user data folder is named after the package family, which is derived from the
        // full package name.
        var family = PackageFamilyName(target.Package!.PackageFullName);
        if (family is null)
        {
            return;
        }

        // Produces LocalAppData\Packages\<family>, reported only if it exists.
        var dir = WinPath.Combine(WinPath.Combine(_safety.Locations.Folders.LocalAppData, "Packages"), family);
        if (_env.Files.DirectoryExists(dir))
        {
            collector.Add(FolderItem(dir, L.T("Store uygulamasının veri klasörü")));
        }
    }

    // "Ad_Surum_Mimari_Kaynak_Kimlik" -> "Ad_Kimlik".
    public static string? PackageFamilyName(string packageFullName)
    {
        var parts = packageFullName.Split('_');
        return parts.Length < 5 || parts[0].Length == 0 || parts[^1].Length == 0
            ? null
            : $"{parts[0]}_{parts[^1]}";
    }

    // ---------------------------------------------------------------- Kisayollar

    private void Shortcuts(RemovalTarget target, IReadOnlyList<string> anchors, IReadOnlyList<string> files,
        Collector collector)
    {
        // An MSI product code is worked out only for installed programs; advertised shortcuts are
        // matched by it instead of by target path.
        var productCode = target.Program is null ? null : UninstallCommandSelector.ProductCode(target.Program);
        var known = _safety.Locations.Folders;

        // Blank shortcut roots are dropped, and roots that differ only by case are scanned once.
        foreach (var root in _safety.Locations.ShortcutRoots.Where(r => !string.IsNullOrWhiteSpace(r)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            foreach (var shortcut in _env.ListShortcuts(root))
            {
                // Shortcuts that the safety rules don't allow to be removed are never read.
                if (!_safety.IsRemovableShortcut(shortcut))
                {
                    continue;
                }

                var info = _env.ReadShortcut(shortcut);
                // A shortcut the environment cannot read yields null and is skipped.
                if (info is null)
                {
                    continue;
                }

                string? reason = null;

                // Windows Installer kisayolu hedef dosyayi degil, urun kimligini tasir.
                if (productCode is not null && info.IsAdvertised
                    && MsiDescriptor.ProductCode(info.DarwinDescriptor) == productCode)
                {
                    // Matched when the product code in the shortcut's Darwin descriptor equals the
                    // target's.
                    reason = L.T("Windows Installer kısayolu bu ürünün");
                }
                else
                {
                    // The target is resolved relative to the shortcut's own folder with
                    // environment expansion. It matches when it equals a target file after path
                    // normalization or lies at or under an anchor.
                    var resolved = info.ResolveTarget(WinPath.DirectoryName(shortcut)!, _env.Files.Expand);
                    if (resolved is { Length: > 0 }
                        && (files.Any(f => LeftoverMatcher.NormalizePath(f) == LeftoverMatcher.NormalizePath(resolved))
                            || anchors.Any(a => RemovalSafety.IsSameOrInside(resolved, a))))
                    {
                        reason = L.T($"Kısayolun hedefi programın: {resolved}");
                    }
                }

                if (reason is not null)
                {
                    // Shortcuts in the all-users Start menu, or anywhere outside the user profile,
                    // need elevation; PerUser is set to the opposite.
                    var requiresElevation = RemovalSafety.IsInside(shortcut, known.CommonStartMenuPrograms)
                        || !RemovalSafety.IsSameOrInside(shortcut, known.UserProfile);

                    collector.Add(new RemovalItem
                    {
                        Kind = RemovalItemKind.Shortcut,
                        Location = shortcut,
                        Path = shortcut,
                        Reason = reason,
                        RequiresElevation = requiresElevation,
                        PerUser = !requiresElevation
                    });
                }
            }
        }
    }

    // ---------------------------------------------------------------- Kayit defteri

    private static RemovalItem KeyItem(RegistryRoot root, string key, string reason) => new()
    {
        Kind = RemovalItemKind.RegistryKey,
        Location = RegistryRootNames.Display(root, key),
        Root = root,
        Key = key,
        Reason = reason,
        RequiresElevation = root == RegistryRoot.LocalMachine,
        PerUser = root == RegistryRoot.CurrentUser
    };

    /// <summary>
    /// Value items carry the same elevation and per-user rules as key items: LocalMachine needs
    /// elevation and CurrentUser is per user. The location shown is the key, and the value name
    /// travels separately.
    /// </summary>
    private static RemovalItem ValueItem(RegistryRoot root, string key, string name, string reason) => new()
    {
        Kind = RemovalItemKind.RegistryValue,
        Location = RegistryRootNames.Display(root, key),
        Root = root,
        Key = key,
        ValueName = name,
        Reason = reason,
        RequiresElevation = root == RegistryRoot.LocalMachine,
        PerUser = root == RegistryRoot.CurrentUser
    };

    /// <summary>
    /// The target's own uninstall key is listed only if it still exists after the uninstaller ran.
    /// </summary>
    private void UninstallKeys(InstalledProgram program, IReadOnlyList<InstalledProgram> programs,
        Collector collector)
    {
        if (_env.Registry.KeyExists(program.Root, program.Key))
        {
            collector.Add(KeyItem(program.Root, program.Key, L.T("Programın kaldırma kaydı (Uninstall) kalmış")));
        }

        // Programa bagli alt kurulum kayitlari.
        foreach (var part in programs.Where(p =>
                     string.Equals(p.ParentKeyName, program.KeyName, StringComparison.OrdinalIgnoreCase)))
        {
            // Child entries are those whose ParentKeyName equals the target's KeyName, compared
            // case-insensitively; only keys still present are listed.
            if (_env.Registry.KeyExists(part.Root, part.Key))
            {
                collector.Add(KeyItem(part.Root, part.Key,
                    L.T($"Programın alt kaldırma kaydı: {part.DisplayName}")));
            }
        }
    }

    /// <summary>
    /// A name is protected when it is structural, allowlisted, or shorter than three characters
    /// after normalization; "AB" can never be claimed as a product key.
    /// </summary>
    public static bool IsProtectedKeyName(string name) =>
        StructuralKeys.Contains(name) || LeftoverMatcher.IsAllowlisted(name) || NameForms.Normalize(name).Length < 3;

    private void NameKeys(RemovalTarget target, ProgramNames names, IReadOnlyList<InstalledProgram> others,
        IReadOnlyList<ProgramNames> otherNames, Collector collector)
    {
        // Portable targets still reach this stage, but Store apps and targets without name forms
        // do not.
        if (names.IsEmpty || target.Kind == RemovalTargetKind.StoreApp)
        {
            return;
        }

        // Ayni ureticiyi paylasan baska bir kurulu program varsa uretici anahtarinin tamami silinmez.
        var otherMatchesPublisher = others.Any(o => NameForms.PublisherForms(o.Publisher).Overlaps(names.Publisher));
        // Take(1) limits portable targets to Software under the current user.
        var roots = target.Kind == RemovalTargetKind.Portable ? SoftwareRoots.Take(1) : SoftwareRoots;

        foreach (var (root, baseKey) in roots)
        {
            // Only the direct subkeys of each Software root are compared by name.
            foreach (var sub in _env.Registry.GetSubKeyNames(root, baseKey))
            {
                var key = baseKey + "\\" + sub;
                // A product-name match lists the whole key unless the name is protected or another
                // program's product forms also match it.
                if (names.MatchesProduct(sub) && !IsProtectedKeyName(sub))
                {
                    var owner = otherNames.Any(o => o.MatchesProduct(sub));
                    if (owner)
                    {
                        collector.Skip(RegistryRootNames.Display(root, key),
                            L.T("Adı başka bir kurulu programın adıyla da eşleşiyor."));
                    }
                    else
                    {
                        collector.Add(KeyItem(root, key, L.T($"Anahtar adı programın adıyla aynı: {sub}")));
                    }
                }
                else if (names.MatchesPublisher(sub) && !StructuralKeys.Contains(sub))
                {
                    // Uretici anahtarinin altinda urun adini tasiyan alt anahtarlar aranir.
                    var children = _env.Registry.GetSubKeyNames(root, key);
                    // Holds the children that will be listed; ambiguous children are recorded as
                    // skipped instead and left out of this list.
                    var selected = new List<string>();

                    foreach (var child in children)
                    {
                        // Allowlisted child names are never selected, even when they carry the
                        // product name.
                        if (!names.MatchesUnderPublisher(child) || LeftoverMatcher.IsAllowlisted(child))
                        {
                            continue;
                        }

                        var childKey = key + "\\" + child;
                        var owner = AmbiguousUnderPublisher(child, names, otherNames);
                        if (owner is not null)
                        {
                            collector.Skip(RegistryRootNames.Display(root, childKey),
                                L.T("Adı başka bir kurulu programın adıyla da eşleşiyor."));
                        }
                        else
                        {
                            selected.Add(childKey);
                        }
                    }

                    // A publisher key with no selected children contributes nothing.
                    if (selected.Count == 0)
                    {
                        continue;
                    }

                    // Uretici anahtarinin tum alt anahtarlari bu programinsa ve anahtarin kendi degeri yoksa
                    // anahtarin tamami, degilse yalniz secilen alt anahtarlar.
                    if (selected.Count == children.Count && !otherMatchesPublisher && !HasValues(root, key)
                        && !IsProtectedKeyName(sub))
                    {
                        // Example: a publisher key with two children, both selected, no values of
                        // its own and no other program from that publisher, becomes one key item.
                        // If one child is unrelated or ambiguous, the selected children are listed
                        // one by one.
                        collector.Add(KeyItem(root, key,
                            L.T($"Üreticinin anahtarında yalnızca bu program var: {sub}")));
                    }
                    else
                    {
                        foreach (var childKey in selected)
                        {
                            // The reason shows the path relative to the Software root, such as
                            // "Acme\Editor".
                            collector.Add(KeyItem(root, childKey,
                                L.T($"Üreticinin anahtarında programın adı: {childKey[(baseKey.Length + 1)..]}")));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Any named value counts. An unnamed (default) value counts only when it holds a non-empty
    /// string.
    /// </summary>
    private bool HasValues(RegistryRoot root, string key) =>
        _env.Registry.GetValueNames(root, key).Any(n =>
            n.Length > 0 || _env.Registry.GetValue(root, key, n) is string s && s.Length > 0);

    // Komut satirinin calistirdigi dosya kurulum klasorlerinden birinde mi.
    private bool PointsInto(string? command, IReadOnlyList<string> anchors)
    {
        // Null, empty or whitespace commands never point anywhere.
        if (string.IsNullOrWhiteSpace(command))
        {
            return false;
        }

        var target = RegistryPathResolver.Resolve(command, _env.Files.Expand, _env.Files.FileExists);
        // URI, unquoted and shell-command targets return false without any path test.
        if (target.Kind is CommandTargetKind.Uri or CommandTargetKind.Unquoted or CommandTargetKind.ShellCommand)
        {
            return false;
        }

        var path = target.Path;
        // Only a rooted path at or under an anchor counts; a relative or missing path gives false.
        return path is not null && WinPath.IsRooted(path) && anchors.Any(a => RemovalSafety.IsSameOrInside(path, a));
    }

    // Yol ortam degiskeni, virgulden sonra parametre ve cift tirnak tasiyabilir.
    private bool PathInto(string? raw, IReadOnlyList<string> anchors)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // "%ProgramFiles%\Acme\edit.exe",0 is expanded, cleaned, cut at the first comma, trimmed
        // and unquoted, leaving the bare path (C:\Program Files\Acme\edit.exe on a typical
        // system).
        var path = WinPath.Clean(_env.Files.Expand(raw)).Split(',')[0].Trim().Trim('"');
        // Drops the NT object-manager prefix, so \??\C:\x\drv.sys becomes C:\x\drv.sys.
        if (path.StartsWith(@"\??\", StringComparison.Ordinal))
        {
            path = path[4..];
        }

        return WinPath.IsRooted(path) && anchors.Any(a => RemovalSafety.IsSameOrInside(path, a));
    }

    // ---------------------------------------------------------------- Calistirma

    private void AppPaths(IReadOnlyList<string> anchors, Collector collector)
    {
        // App Paths registrations are read from the current-user hive, the machine hive and the
        // 32-bit view of the machine hive.
        foreach (var (root, baseKey) in new[]
                 {
                     (CU, @"Software\Microsoft\Windows\CurrentVersion\App Paths"),
                     (LM, @"Software\Microsoft\Windows\CurrentVersion\App Paths"),
                     (LM, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths")
                 })
        {
            foreach (var sub in _env.Registry.GetSubKeyNames(root, baseKey))
            {
                var key = baseKey + "\\" + sub;
                // Varsayilan deger programin tam yolu, Path alani ise yalniz klasoru tasiyabiliyor.
                if (PathInto(_env.Registry.GetString(root, key, ""), anchors)
                    || PathInto(_env.Registry.GetString(root, key, "Path"), anchors))
                {
                    // The whole registration key is listed when either value resolves into an
                    // anchor.
                    collector.Add(KeyItem(root, key, L.T($"Uygulama yolu (App Paths) programın klasörüne işaret ediyor: {sub}")));
                }
            }
        }
    }

    private void RunValues(IReadOnlyList<string> anchors, Collector collector)
    {
        // Run and RunOnce in the current-user hive, the machine hive and the machine hive's 32-bit
        // view.
        var locations = new[]
        {
            (CU, @"Software\Microsoft\Windows\CurrentVersion\Run"),
            (CU, @"Software\Microsoft\Windows\CurrentVersion\RunOnce"),
            (LM, @"Software\Microsoft\Windows\CurrentVersion\Run"),
            (LM, @"Software\Microsoft\Windows\CurrentVersion\RunOnce"),
            (LM, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run"),
            (LM, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce")
        };

        // Only the hive and value name are kept. The StartupApproved lookup below checks both host
        // keys in that hive for the same value name.
        var bad = new HashSet<(RegistryRoot, string)>();
        foreach (var (root, key) in locations)
        {
            // The unnamed default value is never treated as a startup entry.
            foreach (var name in _env.Registry.GetValueNames(root, key).Where(n => n.Length > 0))
            {
                if (PointsInto(_env.Registry.GetString(root, key, name), anchors))
                {
                    collector.Add(ValueItem(root, key, name, L.T($"Açılışta başlatma girdisi programın klasöründen: {name}")));
                    bad.Add((root, name));
                }
            }
        }

        // Bulunan girdilerin Gorev Yoneticisi'ndeki ac/kapat kayitlari.
        foreach (var (root, name) in bad)
        {
            foreach (var host in new[]
                     {
                         @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run",
                         @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32"
                     })
            {
                // An approval value is listed only when one exists under the same name in the same
                // hive.
                if (_env.Registry.ValueExists(root, host, name))
                {
                    collector.Add(ValueItem(root, host, name, L.T($"Başlangıç girdisinin aç/kapat kaydı: {name}")));
                }
            }
        }
    }

    // ---------------------------------------------------------------- Sinif kayitlari ve COM

    public static bool IsSystemClass(string name) =>
        name.StartsWith('.') || SystemClasses.Contains(name)
        || SystemClassPrefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Finds class and protocol keys whose commands all run from anchors, the "Open with" entries
    /// that refer to them, COM servers located in anchors, and the shell extension, approval and
    /// overlay entries bound to those COM classes.
    /// </summary>
    private void ClassesAndCom(IReadOnlyList<string> anchors, Collector collector)
    {
        // classes grows across the hive loop, so the second hive's OpenWithProgids lists are
        // matched against class names found in both hives.
        var classes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Normalized CLSIDs of COM servers found in anchors, used to match the shell extension
        // entries after the loop.
        var clsids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var hive in new[] { CU, LM })
        {
            // Butun komutlari programin klasorunden calisan dosya turu / protokol anahtarlari.
            const string classesKey = @"Software\Classes";
            foreach (var sub in _env.Registry.GetSubKeyNames(hive, classesKey))
            {
                // Extensions (names starting with '.'), listed system class names and system
                // prefixes are never claimed.
                if (IsSystemClass(sub))
                {
                    continue;
                }

                var key = classesKey + "\\" + sub;
                // A class is claimed only when it has at least one command and every command
                // points into an anchor.
                if (!AllCommandsInto(hive, key, anchors))
                {
                    continue;
                }

                classes.Add(sub);
                collector.Add(KeyItem(hive, key, L.T($"Dosya türü / protokol programın klasöründen açılıyor: {sub}")));
            }

            // "Birlikte ac" uygulama kayitlari.
            var appsKey = classesKey + @"\Applications";
            // The Applications subkey was skipped above as a system class, so its entries are
            // checked here one by one with the same rule.
            foreach (var sub in _env.Registry.GetSubKeyNames(hive, appsKey))
            {
                if (AllCommandsInto(hive, appsKey + "\\" + sub, anchors))
                {
                    collector.Add(KeyItem(hive, appsKey + "\\" + sub, L.T($"\"Birlikte aç\" kaydı programın: {sub}")));
                }
            }

            // Uzantilarin "Birlikte ac" listelerinde bulunan turler.
            var extensions = _env.Registry.GetSubKeyNames(hive, classesKey).Where(n => n.StartsWith('.'));
            foreach (var ext in extensions)
            {
                var withKey = classesKey + "\\" + ext + @"\OpenWithProgids";
                // OpenWithProgids stores ProgIDs as value names; a value is listed when its name
                // is a claimed class.
                foreach (var progId in _env.Registry.GetValueNames(hive, withKey))
                {
                    if (classes.Contains(progId))
                    {
                        collector.Add(ValueItem(hive, withKey, progId,
                            L.T($"{ext} dosyalarının \"Birlikte aç\" listesinde")));
                    }
                }
            }
        }

        // CLSID registrations in the current-user classes, the machine classes and the machine's
        // 32-bit view.
        foreach (var (root, baseKey) in new[] { (CU, @"Software\Classes\CLSID"), (LM, @"Software\Classes\CLSID"), (LM, @"Software\Classes\WOW6432Node\CLSID") })
        {
            foreach (var clsidSub in _env.Registry.GetSubKeyNames(root, baseKey))
            {
                var key = baseKey + "\\" + clsidSub;
                // The in-process server's default value is read first, and the local server's is
                // used only when the first read gives null.
                var server = _env.Registry.GetString(root, key + @"\InprocServer32", "")
                             ?? _env.Registry.GetString(root, key + @"\LocalServer32", "");
                if (!PointsIntoServer(server, anchors))
                {
                    continue;
                }

                // The key is listed even when the CLSID cannot be normalized; it is then simply
                // left out of the set used for handler matching.
                var clsid = ContextMenuRules.NormalizeClsid(clsidSub);
                if (clsid is not null)
                {
                    clsids.Add(clsid);
                }

                collector.Add(KeyItem(root, key, L.T($"COM bileşeni programın klasöründe: {clsidSub}")));
            }
        }

        // Without a matched COM class no shell extension entry can match, so the rest is skipped.
        if (clsids.Count == 0)
        {
            return;
        }

        // Bulunan COM bilesenlerine bagli kabuk uzantisi kayitlari.
        foreach (var root in new[] { CU, LM })
        {
            foreach (var scope in ShellExtensionScopes)
            {
                // Context menu handlers under each shell scope listed in ShellExtensionScopes.
                var handlers = @"Software\Classes\" + scope + @"\shellex\ContextMenuHandlers";
                foreach (var handler in _env.Registry.GetSubKeyNames(root, handlers))
                {
                    var key = handlers + "\\" + handler;
                    // The handler's default value usually holds the CLSID; when it doesn't
                    // normalize, the handler's key name is tried as a CLSID.
                    var clsid = ContextMenuRules.NormalizeClsid(_env.Registry.GetString(root, key, ""))
                                ?? ContextMenuRules.NormalizeClsid(handler);
                    if (clsid is not null && clsids.Contains(clsid))
                    {
                        collector.Add(KeyItem(root, key, L.T($"Sağ tık uzantısı programın: {handler}")));
                    }
                }
            }

            const string approved = @"Software\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved";
            // Approved shell extensions are value names equal to the CLSID, so only the name is
            // normalized.
            foreach (var name in _env.Registry.GetValueNames(root, approved))
            {
                var clsid = ContextMenuRules.NormalizeClsid(name);
                if (clsid is not null && clsids.Contains(clsid))
                {
                    collector.Add(ValueItem(root, approved, name, L.T("Kabuk uzantısı onay kaydı")));
                }
            }

            const string host = @"Software\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers";
            foreach (var sub in _env.Registry.GetSubKeyNames(root, host))
            {
                // Overlay identifiers keep the CLSID in the subkey's default value; the subkey
                // name itself is only used for display.
                var clsid = ContextMenuRules.NormalizeClsid(_env.Registry.GetString(root, host + @"\" + sub, ""));
                if (clsid is not null && clsids.Contains(clsid))
                {
                    collector.Add(KeyItem(root, host + @"\" + sub, L.T($"Simge kaplaması programın: {sub.Trim()}")));
                }
            }
        }
    }

    /// <summary>
    /// The server string must first clean to a path. It then counts if that cleaned path, or the
    /// raw string read as a command, lands in an anchor.
    /// </summary>
    private bool PointsIntoServer(string? server, IReadOnlyList<string> anchors)
    {
        var path = ContextMenuRules.CleanServerPath(server, _env.Files.Expand);
        return path is not null && (PathInto(path, anchors) || PointsInto(server, anchors));
    }

    // Anahtarin en az bir komutu var ve komutlarin hepsi programin klasorunden calisiyor.
    private bool AllCommandsInto(RegistryRoot root, string key, IReadOnlyList<string> anchors)
    {
        // Each subkey of shell is a verb whose command is the default value of its command subkey.
        var verbNames = _env.Registry.GetSubKeyNames(root, key + @"\shell");
        var found = false;

        foreach (var verbName in verbNames)
        {
            var command = _env.Registry.GetString(root, key + @"\shell\" + verbName + @"\command", "");
            // Verbs without a command are ignored and don't count as outside commands.
            if (string.IsNullOrWhiteSpace(command))
            {
                continue;
            }

            // One command outside the anchors disqualifies the key: an "open" verb in the anchor
            // with an "edit" verb pointing elsewhere is not claimed.
            if (!PointsInto(command, anchors))
            {
                return false;
            }

            found = true;
        }

        // False when no verb had a command, so a key without commands is never claimed.
        return found;
    }

    // ---------------------------------------------------------------- Servisler ve guvenlik duvari

    private void Services(IReadOnlyList<string> anchors, Collector collector)
    {
        const string services = @"SYSTEM\CurrentControlSet\Services";
        foreach (var name in _env.Registry.GetSubKeyNames(LM, services))
        {
            // Service names ServiceRules protects are never examined.
            if (ServiceRules.IsProtected(name))
            {
                continue;
            }

            var key = services + "\\" + name;
            var imagePath = _env.Registry.GetString(LM, key, "ImagePath");
            // ImagePath can be a command line or a bare driver path with a \??\ prefix, so both
            // the command test and the plain path test are tried.
            if (PointsInto(imagePath, anchors) || PathInto(imagePath, anchors))
            {
                var display = _env.Registry.GetString(LM, key, "DisplayName");
                // A display name starting with '@' is an indirect resource reference, not readable
                // text, so only the service name is shown in that case.
                var location = string.IsNullOrWhiteSpace(display) || display.StartsWith('@')
                    ? name
                    : $"{name} ({display.Trim()})";

                // Services live in the machine hive, so removal always needs elevation.
                collector.Add(new RemovalItem
                {
                    Kind = RemovalItemKind.Service,
                    Location = location,
                    Name = name,
                    Root = LM,
                    Key = key,
                    Reason = L.T("Servisin programı kaldırılan programın klasöründe"),
                    RequiresElevation = true
                });
            }
        }
    }

    private void FirewallRules(IReadOnlyList<string> anchors, Collector collector)
    {
        const string rulesKey = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules";
        foreach (var id in _env.Registry.GetValueNames(LM, rulesKey))
        {
            // Each firewall rule is one value of the rules key, with the value name as the rule
            // id; a rule that doesn't parse gives null and is skipped.
            var rule = FirewallRuleParser.Parse(id, _env.Registry.GetString(LM, rulesKey, id));
            var application = rule?.Application;
            if (application is null || !PathInto(application, anchors))
            {
                continue;
            }

            // Unnamed rules and rules whose name starts with '@' are shown by the application's
            // file name.
            var display = string.IsNullOrWhiteSpace(rule!.Name) || rule.Name!.StartsWith('@')
                ? WinPath.FileName(application)
                : rule.Name;
            // Only a direction of "Out", in any case, is labelled outgoing; everything else,
            // including a missing direction, is labelled incoming.
            var direction = rule.Direction?.Equals("Out", StringComparison.OrdinalIgnoreCase) == true
                ? L.T("giden") : L.T("gelen");

            // The rule id is stored both as Name and as the value name under the rules key.
            collector.Add(new RemovalItem
            {
                Kind = RemovalItemKind.FirewallRule,
                Location = display + " (" + direction + ")",
                Name = rule.Id,
                Root = LM,
                Key = rulesKey,
                ValueName = rule.Id,
                Reason = L.T($"Güvenlik duvarı kuralı programın: {application}"),
                RequiresElevation = true
            });
        }
    }

    // ---------------------------------------------------------------- Zamanlanmis gorevler

    private async Task ScheduledTasksAsync(IReadOnlyList<string> anchors, Collector collector, CancellationToken ct)
    {
        // Task rows come from the environment with the token, so this read can be cancelled
        // mid-stage.
        var rows = await _env.ReadScheduledTasksAsync(ct).ConfigureAwait(false);

        // Ayni ada sahip gorevlerden yalniz ilki.
        foreach (var row in rows.GroupBy(r => r.TaskName, StringComparer.OrdinalIgnoreCase).Select(g => g.First()))
        {
            // Rows flagged as Microsoft tasks are never examined.
            if (row.IsMicrosoftTask)
            {
                continue;
            }

            // A task is listed when the program it runs resolves into an anchor.
            if (PointsInto(row.TaskToRun, anchors))
            {
                collector.Add(new RemovalItem
                {
                    Kind = RemovalItemKind.ScheduledTask,
                    Location = row.TaskName,
                    Name = row.TaskName,
                    Reason = L.T($"Görev programın klasöründeki dosyayı çalıştırıyor: {RegistryPathResolver.ExtractExecutable(row.TaskToRun, _env.Files.Expand)}"),
                    RequiresElevation = true
                });
            }
        }
    }

    // ---------------------------------------------------------------- Calisan surecler (yalniz rapor)

    private void Processes(Collector collector, IReadOnlyList<string> anchors)
    {
        // Processes running from any listed folder are reported, not only those in the install
        // folders. Vallevan's own process is never reported.
        var folders = anchors.Concat(collector.Items.Values
            .Where(i => i.Kind == RemovalItemKind.Folder).Select(i => i.Path!)).ToList();
        // With no anchors and no folder items there is nothing a process could run from.
        if (folders.Count == 0)
        {
            return;
        }

        foreach (var process in _env.ReadProcesses())
        {
            // A process counts when its image path lies inside any anchor or any folder item
            // collected earlier.
            if (folders.Any(f => RemovalSafety.IsInside(process.ImagePath, f)) && !_safety.IsVallevan(process.ImagePath))
            {
                // Processes are reported so they can be closed first; elevation is needed unless
                // the executable lies under the user profile.
                collector.Add(new RemovalItem
                {
                    Kind = RemovalItemKind.Process,
                    Location = $"{WinPath.FileName(process.ImagePath)} (PID {process.Pid})",
                    Name = process.ImagePath,
                    ProcessId = process.Pid,
                    Path = process.ImagePath,
                    Reason = L.T("Programın klasöründen çalışıyor; silmeden önce kapatılır"),
                    RequiresElevation = !RemovalSafety.IsSameOrInside(process.ImagePath, _safety.Locations.Folders.UserProfile)
                });
            }
        }
    }

    // ---------------------------------------------------------------- Plan yardimcilari

    private static RemovalPlan Finish(Collector collector) => Normalize(collector.Items.Values, collector.Skipped);

    // Ayni maddeyi teke indirir, bulunan bir klasorun icindeki dosya maddelerini ve bulunan bir anahtarin
    // altindaki kayit maddelerini atar, sonucu siralar. Planda yer alan bir yer atlananlarda tekrar gorunmez.
    public static RemovalPlan Normalize(
        IEnumerable<RemovalItem> source, IEnumerable<SkippedItem> skippedSource)
    {
        // The first item seen for each Id wins, with Ids compared case-insensitively.
        var unique = new Dictionary<string, RemovalItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in source)
        {
            unique.TryAdd(item.Id, item);
        }

        var candidates = unique.Values.ToList();
        // Listed folders and registry keys act as containers; anything nested under them is
        // dropped below.
        var folders = candidates.Where(i => i.Kind == RemovalItemKind.Folder).Select(i => i.Path!).ToList();
        var keys = candidates
            .Where(i => i.Kind == RemovalItemKind.RegistryKey)
            .Select(i => (i.Root!.Value, i.Key!)).ToList();

        // Files, folders and shortcuts strictly inside a listed folder are dropped. Keys strictly
        // under a listed key are dropped, and values are dropped in the listed key itself or
        // below, so Software\Acme removes both Software\Acme\Editor and a value stored in
        // Software\Acme.
        var items = candidates
            .Where(i => !(i.Kind is RemovalItemKind.Folder or RemovalItemKind.File or RemovalItemKind.Shortcut
                && folders.Any(f => i.Path is not null && RemovalSafety.IsInside(i.Path, f))))
            .Where(i => !(i.Kind is RemovalItemKind.RegistryKey or RemovalItemKind.RegistryValue
                && keys.Any(k => i.Root == k.Item1 && KeyInside(i.Key!, k.Item2, i.Kind == RemovalItemKind.RegistryValue))))
            .OrderBy(i => i.Kind).ThenBy(i => i.Location, StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => i.ValueName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Skipped entries are kept only when no planned item and no earlier skipped entry shares
        // their location, compared case-insensitively.
        var skipped = new List<SkippedItem>();
        foreach (var item in skippedSource)
        {
            if (items.All(i => !i.Location.Equals(item.Location, StringComparison.OrdinalIgnoreCase))
                && skipped.All(s => !s.Location.Equals(item.Location, StringComparison.OrdinalIgnoreCase)))
            {
                skipped.Add(item);
            }
        }

        // Items arrive ordered by kind, then location, then value name.
        return new RemovalPlan(items, skipped);
    }

    // Ana tarama planina sonradan gelen maddeleri normalizasyondan gecirip tek planda birlestirir.
    public static RemovalPlan Merge(RemovalPlan first, IEnumerable<RemovalItem> items,
        IEnumerable<SkippedItem> skipped) =>
        Normalize(first.Items.Concat(items), first.Skipped.Concat(skipped)) with { Note = first.Note };

    // Anahtar ust anahtarin altinda mi; orSame ile ayni anahtar da sayilir.
    private static bool KeyInside(string key, string parent, bool orSame)
    {
        // Trailing backslashes are trimmed on both sides. The "\\" appended before StartsWith
        // keeps Software\AcmeTools from counting as inside Software\Acme.
        var left = key.TrimEnd('\\');
        var right = parent.TrimEnd('\\');
        return (orSame && left.Equals(right, StringComparison.OrdinalIgnoreCase))
               || left.StartsWith(right + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Per-scan accumulator shared by every stage of ScanAsync and read by Processes and Finish.
    /// </summary>
    private sealed class Collector
    {
        public readonly Dictionary<string, RemovalItem> Items = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<SkippedItem> Skipped = new();

        public void Add(RemovalItem item)
        {
            // A later item with an Id already present is ignored, so the first stage to report a
            // location keeps its reason.
            Items.TryAdd(item.Id, item);
        }

        public void Skip(string location, string reason)
        {
            // Only the first reason recorded for a location is kept.
            if (!Skipped.Any(s => s.Location.Equals(location, StringComparison.OrdinalIgnoreCase)))
            {
                Skipped.Add(new SkippedItem(location, reason));
            }
        }
    }
}
