using Vallevan.Core.Localization;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Removal;

/// <summary>
/// Turns what the user handed over into a removal target: "kayit:&lt;HKxx\key&gt;" (an uninstall
/// entry), "appx:&lt;package&gt;" (a Store package), a shortcut, program file or folder (the installed
/// program that owns it, else a portable folder), or a program's name.
/// </summary>
public sealed class ProgramResolver(IRemovalEnvironment env, RemovalSafety safety)
{
    /// <summary>
    /// The checks run in a fixed order: registry link, package link, portable link or bare entry
    /// id, rooted path, then display name. An argument that cleans to nothing fails as NotFound.
    /// </summary>
    public async Task<ResolveResult> ResolveAsync(string argument, CancellationToken ct)
    {
        var arg = RemovalArguments.CleanTarget(argument) ?? "";
        if (arg.Length == 0) return ResolveResult.Fail(ResolveFailure.NotFound, L.T("Kaldırılacak program verilmedi."));

        if (arg.StartsWith(RemovalArguments.RegistryLinkPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var id = arg[RemovalArguments.RegistryLinkPrefix.Length..];
            // A missing entry is reported as possibly already removed, because a link can outlive
            // its uninstall entry.
            return env.ReadPrograms().FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) is { } program
                ? ResolveResult.Ok(RemovalTarget.ForProgram(program))
                : ResolveResult.Fail(ResolveFailure.NotFound, L.T($"Kaldırma kaydı bulunamadı (zaten kaldırılmış olabilir): {id}"));
        }

        if (arg.StartsWith(RemovalArguments.PackageLinkPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var name = arg[RemovalArguments.PackageLinkPrefix.Length..];
            var packages = await env.ReadPackagesAsync(ct).ConfigureAwait(false);
            // The full package name is tried before the short name, so an exact full name wins
            // when several packages share a name.
            var package = packages.FirstOrDefault(p => p.PackageFullName.Equals(name, StringComparison.OrdinalIgnoreCase))
                          ?? packages.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (package is null) return ResolveResult.Fail(ResolveFailure.NotFound, L.T($"Uygulama paketi bulunamadı: {name}"));
            // A package that exists but is not user-removable gets its own failure kind, distinct
            // from NotFound.
            if (!package.IsUserRemovable)
                return ResolveResult.Fail(ResolveFailure.NotRemovable, L.T($"{package.Name} Windows'un bir parçası; kaldırılamaz."));
            return ResolveResult.Ok(new RemovalTarget(RemovalTargetKind.StoreApp, package.Name, arg)
                { Package = package, Version = package.Version });
        }

        // A target's own Link comes back from the elevated relaunch: the bare entry id, or "portable:<folder>".
        if (arg.StartsWith("portable:", StringComparison.OrdinalIgnoreCase)) arg = arg["portable:".Length..];
        else if (env.ReadPrograms().FirstOrDefault(p => p.Id.Equals(arg, StringComparison.OrdinalIgnoreCase)) is { } byId)
            return ResolveResult.Ok(RemovalTarget.ForProgram(byId));

        if (WinPath.IsRooted(arg)) return ResolvePath(arg);

        // Display names compare culture-aware, unlike the ordinal id matches. Several matches are
        // refused as Ambiguous rather than picking one.
        var byName = env.ReadPrograms().Where(p => p.DisplayName.Equals(arg, StringComparison.CurrentCultureIgnoreCase)).ToList();
        return byName.Count switch
        {
            1 => ResolveResult.Ok(RemovalTarget.ForProgram(byName[0])),
            0 => ResolveResult.Fail(ResolveFailure.NotFound, L.T($"Bu adla kurulu bir program yok: {arg}")),
            _ => ResolveResult.Fail(ResolveFailure.Ambiguous,
                L.T($"Bu adla birden çok program var ({byName.Count}); Program Kaldırıcı sayfasından seçin.")),
        };
    }

    private ResolveResult ResolvePath(string path)
    {
        string? exe = null;
        // The shortcut is replaced by its expanded target before the existence checks, so those
        // checks see the target, not the .lnk file.
        if (WinPath.Extension(path) == ".lnk")
        {
            var target = env.ReadShortcut(path).TargetPath;
            if (string.IsNullOrWhiteSpace(target))
                return ResolveResult.Fail(ResolveFailure.UnreadableShortcut, L.T($"Kısayolun hedefi okunamadı: {path}"));
            path = WinPath.Clean(env.Files.Expand(target));
        }
        // A file stands for its folder. exe keeps the file path so a portable target still knows
        // its executable.
        if (env.Files.FileExists(path)) { exe = path; path = WinPath.DirectoryName(path) ?? path; }
        else if (!env.Files.DirectoryExists(path)) return ResolveResult.Fail(ResolveFailure.NotFound, L.T($"Dosya ya da klasör yok: {path}"));
        path = path.TrimEnd('\\', '/');

        if (safety.IsVallevan(path))
            return ResolveResult.Fail(ResolveFailure.Vallevan, L.T("Vallevan kendini buradan kaldırmaz; Windows Ayarlar › Uygulamalar'ı kullanın."));
        if (RemovalSafety.StoreLibrary(path) is not null)
            return ResolveResult.Fail(ResolveFailure.StoreLibrary,
                L.T("Bu klasör bir oyun / uygulama mağazasının kitaplığı; programı o mağazadan kaldırın."));

        // The installed program whose folder holds the path wins over a portable folder.
        var owner = env.ReadPrograms()
            .Where(p => !string.IsNullOrWhiteSpace(p.InstallLocation)
                && RemovalSafety.IsSameOrInside(path, WinPath.Clean(p.InstallLocation).TrimEnd('\\')))
            .OrderByDescending(p => p.InstallLocation!.Length).FirstOrDefault();
        // The longest install location is taken, so when install folders nest, the innermost
        // program owns the path.
        if (owner is not null) return ResolveResult.Ok(RemovalTarget.ForProgram(owner));

        // This runs after the owner lookup, so an installed program under a protected folder still
        // resolves; only a portable folder there is refused.
        if (safety.IsRootOrAncestorOfRoot(path) || safety.IsUnderSystemRoot(path))
            return ResolveResult.Fail(ResolveFailure.Protected, L.T($"Korunan bir klasör; kaldırılmaz: {path}"));
        var (size, _) = env.Measure(path);
        return ResolveResult.Ok(new RemovalTarget(RemovalTargetKind.Portable, WinPath.FileName(path), path)
        {
            PortableFolder = path,
            PortableExe = exe,
            SizeBytes = size,
        });
    }
}
