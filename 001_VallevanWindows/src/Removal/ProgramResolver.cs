using Vallevan.Core.Localization;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Rules;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Removal;

/// <summary>
/// Turns what the user handed over — a shortcut, an exe, a folder, or a <c>kayit:</c>/<c>appx:</c> link from
/// the program list — into one removal target: the installed program that owns it, the Store package it
/// belongs to, or, when nothing installed owns it, the folder as a portable program.
/// </summary>
public sealed class ProgramResolver(IRemovalEnvironment env, RemovalSafety safety)
{
    /// <summary>The prefix <see cref="RemovalTarget.Link"/> gives a portable folder.</summary>
    private const string PortableLinkPrefix = "portable:";

    public async Task<ResolveResult> ResolveAsync(string argument, CancellationToken ct)
    {
        var arg = RemovalArguments.CleanTarget(argument) ?? "";

        // A target's Link: "kayit:<id>", or the bare program id the uninstall page uses as its finding id.
        var id = arg.StartsWith(RemovalArguments.RegistryLinkPrefix, StringComparison.OrdinalIgnoreCase)
            ? arg[RemovalArguments.RegistryLinkPrefix.Length..] : null;
        var byId = env.ReadPrograms().FirstOrDefault(p => p.Id.Equals(id ?? arg, StringComparison.OrdinalIgnoreCase));
        if (id is not null || byId is not null)
        {
            var program = byId;
            return program is null
                ? ResolveResult.Fail(ResolveFailure.NotFound, L.T("Program artık kurulu görünmüyor."))
                : ForProgram(program, arg);
        }

        if (arg.StartsWith(RemovalArguments.PackageLinkPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var name = arg[RemovalArguments.PackageLinkPrefix.Length..];
            var packages = await env.ReadPackagesAsync(ct).ConfigureAwait(false);
            var package = packages.FirstOrDefault(p => p.PackageFullName.Equals(name, StringComparison.OrdinalIgnoreCase));
            return package is null
                ? ResolveResult.Fail(ResolveFailure.NotFound, L.T("Store uygulaması artık kurulu görünmüyor."))
                : ForPackage(package, arg);
        }

        if (arg.StartsWith(PortableLinkPrefix, StringComparison.OrdinalIgnoreCase)) arg = arg[PortableLinkPrefix.Length..];
        var path = RemovalDrop.Normalize(arg);
        if (path is null || !WinPath.IsRooted(path))
            return ResolveResult.Fail(ResolveFailure.NotFound, L.T($"Tam bir yol değil: {arg}"));

        var programs = env.ReadPrograms();
        if (WinPath.Extension(path) == ".lnk")
        {
            if (!env.Files.FileExists(path))
                return ResolveResult.Fail(ResolveFailure.NotFound, L.T($"Bulunamadı: {path}"));
            ShellLinkInfo? info;
            try { info = env.ReadShortcut(path); }
            catch (Exception) { info = null; }
            if (info is null)
                return ResolveResult.Fail(ResolveFailure.UnreadableShortcut, L.T($"Kısayol okunamadı: {path}"));

            // A Windows Installer shortcut names its product, not a file.
            if (info.IsAdvertised && MsiDescriptor.ProductCode(info.DarwinDescriptor ?? "") is { } code
                && programs.FirstOrDefault(p => UninstallCommandSelector.ProductCode(p) == code) is { } advertised)
                return ForProgram(advertised, arg);

            var resolved = info.ResolveTarget(WinPath.DirectoryName(path), env.Files.Expand);
            if (string.IsNullOrWhiteSpace(resolved) || !WinPath.IsRooted(resolved))
                return ResolveResult.Fail(ResolveFailure.UnreadableShortcut, L.T($"Kısayolun hedefi okunamadı: {path}"));
            path = WinPath.Clean(resolved).Replace('/', '\\').TrimEnd('\\');
        }

        bool isDir = env.Files.DirectoryExists(path);
        if (!isDir && !env.Files.FileExists(path))
            return ResolveResult.Fail(ResolveFailure.NotFound, L.T($"Bulunamadı: {path}"));

        if (safety.IsVallevan(path))
            return ResolveResult.Fail(ResolveFailure.Vallevan, L.T("Vallevan kendini bu yolla kaldırmaz; Ayarlar'daki kaldırma seçeneğini kullanın."));

        // The installed program whose folders hold the path; the most specific folder wins.
        var owners = programs
            .SelectMany(p => ProgramFolders.Of(p, env.Files, strict: true)
                .Where(f => RemovalSafety.IsSameOrInside(path, f.Folder))
                .Select(f => (Program: p, f.Folder)))
            .Where(o => !safety.IsRootOrAncestorOfRoot(o.Folder) && !safety.IsUnderSystemRoot(o.Folder))
            .ToList();
        if (owners.Count > 0)
        {
            var longest = owners.Max(o => o.Folder.TrimEnd('\\').Length);
            var best = owners.Where(o => o.Folder.TrimEnd('\\').Length == longest)
                .Select(o => o.Program).DistinctBy(p => p.Id, StringComparer.OrdinalIgnoreCase).ToList();
            // A child entry of the same product (ParentKeyName) is not a rival of its parent.
            var top = best.Where(p => string.IsNullOrEmpty(p.ParentKeyName)).ToList();
            if (top.Count > 0) best = top;
            if (best.Count > 1)
                return ResolveResult.Fail(ResolveFailure.Ambiguous,
                    L.T($"Bu klasörü birden çok kurulu program kullanıyor: {string.Join(", ", best.Select(p => p.DisplayName))}. Programı listeden seçin."));
            return ForProgram(best[0], arg);
        }

        // A Store package's own install folder.
        if (path.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase))
        {
            var packages = await env.ReadPackagesAsync(ct).ConfigureAwait(false);
            var package = packages.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p.InstallLocation)
                && RemovalSafety.IsSameOrInside(path, p.InstallLocation));
            if (package is not null) return ForPackage(package, arg);
        }

        if (RemovalSafety.StoreLibrary(path) is { } store)
            return ResolveResult.Fail(ResolveFailure.StoreLibrary, L.T($"{store} kitaplığında; programı {store} üzerinden kaldırın."));

        // Nothing installed owns it: a portable program, judged by its folder.
        var folder = isDir ? path : WinPath.DirectoryName(path)!;
        string? exe = isDir ? null : path;
        if (exe is not null && !WinPath.HasExecutableExtension(exe))
            return ResolveResult.Fail(ResolveFailure.NotRemovable, L.T("Kaldırmak için bir programın kısayolunu (.lnk), exe'sini ya da klasörünü verin."));

        var names = NameForms.ForPortable(folder, exe is null ? null! : WinPath.FileName(exe));
        var owned = new LeftoverScanner(env, safety).OwnedFolders(programs);
        if (safety.CheckFolder(folder, FolderOrigin.Portable, names, owned) is { } why)
            return ResolveResult.Fail(ResolveFailure.Protected, L.T($"Bu klasör kaldırılamaz: {why}"));

        var (size, _) = env.Measure(folder);
        return ResolveResult.Ok(new RemovalTarget(RemovalTargetKind.Portable,
            WinPath.FileName(exe ?? folder), argument)
        {
            PortableFolder = folder,
            PortableExe = exe,
            SizeBytes = size,
        });
    }

    private static ResolveResult ForProgram(InstalledProgram p, string source)
    {
        if (p.NoRemove)
            return ResolveResult.Fail(ResolveFailure.NotRemovable, L.T($"Windows {p.DisplayName} programının kaldırılmasına izin vermiyor."));
        return ResolveResult.Ok(RemovalTarget.ForProgram(p) with { Source = source });
    }

    private static ResolveResult ForPackage(AppxPackage package, string source)
    {
        if (!package.IsUserRemovable)
            return ResolveResult.Fail(ResolveFailure.NotRemovable, L.T($"{package.Name} bir sistem bileşeni; kaldırılamaz."));
        return ResolveResult.Ok(new RemovalTarget(RemovalTargetKind.StoreApp, package.Name, source)
        {
            Package = package,
            Version = package.Version,
        });
    }
}
