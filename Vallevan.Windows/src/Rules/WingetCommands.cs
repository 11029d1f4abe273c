using System;
using System.Collections.Generic;
using Vallevan.Core.Localization;
using Vallevan.Core.Migration;
using Vallevan.Windows.Parsing;

namespace Vallevan.Windows.Rules;

/// <summary>winget komut parçalarını sabit sözleşmelerden üretir.</summary>
public static class WingetCommands
{
    /// <summary>Kurulu paketleri sürümleriyle dışa aktarma komutu.</summary>
    public static string[] ExportArgs(string path) =>
    [
        "export", "-o", path, "--include-versions",
        "--accept-source-agreements", "--disable-interactivity"
    ];

    /// <summary>Aynı programı yeni winget'e kurmak için komut.</summary>
    public static string[] InstallArgs(ProgramEntry e)
    {
        // The id is checked before it goes into the argument list, so a malformed id never reaches
        // winget.
        if (!PackageNames.IsValidWingetId(e.Id))
            throw new ArgumentException("Geçersiz winget kimliği: " + e.Id, nameof(e));

        // --exact keeps winget from matching a different package whose id only contains this one.
        var a = new List<string> { "install", "--id", e.Id, "--exact" };
        var source = e.Origin;
        // A missing or invalid source is left out instead of failing the install.
        if (source is not null && PackageNames.IsValidWingetSource(source))
            a.AddRange(["--source", source]);
        a.AddRange(["--silent", "--accept-package-agreements",
                    "--accept-source-agreements", "--disable-interactivity"]);
        return a.ToArray();
    }

    /// <summary>Bir paketi winget'te yükseltmek için komut.</summary>
    public static string[] UpgradeArgs(WingetPackage pkg)
    {
        if (!PackageNames.IsValidWingetId(pkg.Id))
            throw new ArgumentException("Geçersiz winget kimliği: " + pkg.Id, nameof(pkg));

        var a = new List<string> { "upgrade", "--id", pkg.Id, "--exact" };
        // An empty or whitespace source is skipped the same way as an invalid one.
        if (!string.IsNullOrWhiteSpace(pkg.Source) && PackageNames.IsValidWingetSource(pkg.Source))
            a.AddRange(["--source", pkg.Source]);
        // Sürümü bilinmeyen ("Unknown") kurulumlar için winget --include-unknown ister.
        if (UpdateRules.IsUnknownVersion(pkg.Version))
            a.Add("--include-unknown");
        a.AddRange(["--silent", "--accept-package-agreements",
                    "--accept-source-agreements", "--disable-interactivity"]);
        return a.ToArray();
    }

    /// <summary>Sürümü kilitlemek için winget pin ekleme komutu.</summary>
    public static string[] PinAddArgs(string id, string? version, string? source = null,
        bool blocking = false)
    {
        // The id is checked here as well, because UndoArgs passes record values straight in.
        if (!PackageNames.IsValidWingetId(id))
            throw new ArgumentException("Geçersiz winget kimliği: " + id, nameof(id));

        var a = new List<string> { "pin", "add", "--id", id, "--exact" };
        // A blocking pin takes no version; any version given alongside blocking is ignored without
        // validation.
        if (blocking)
        {
            a.Add("--blocking");
        }
        else if (version is not null)
        {
            // Geçersiz ya da "Unknown" sürüm pin'e yazılmaz.
            if (!IsPinnableVersion(version))
                throw new ArgumentException("Geçersiz sürüm: " + version, nameof(version));
            a.AddRange(["--version", version]);
        }
        // An invalid source is dropped rather than rejected, so winget picks the source itself.
        if (source is not null && PackageNames.IsValidWingetSource(source))
            a.AddRange(["--source", source]);
        a.AddRange(["--accept-source-agreements", "--disable-interactivity"]);
        return a.ToArray();
    }

    /// <summary>Winget pin kaldırma komutu.</summary>
    public static string[] PinRemoveArgs(string id, string? source = null)
    {
        if (!PackageNames.IsValidWingetId(id))
            throw new ArgumentException("Geçersiz winget kimliği: " + id, nameof(id));

        var a = new List<string> { "pin", "remove", "--id", id, "--exact" };
        if (source is not null && PackageNames.IsValidWingetSource(source))
            a.AddRange(["--source", source]);
        a.AddRange(["--accept-source-agreements", "--disable-interactivity"]);
        return a.ToArray();
    }

    /// <summary><c>--version</c> ile pin'e verilebilecek bir sürüm mü: geçerli,
    /// rakamla başlayan ve "Unknown" olmayan bir sürüm; sonunda ".*" joker olabilir.</summary>
    public static bool IsPinnableVersion(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return false;

        // A trailing ".*" wildcard is removed before validation, so "1.2.*" is checked as "1.2"
        // but passed to winget unchanged.
        var v = version.EndsWith(".*", StringComparison.Ordinal) ? version[..^2] : version;
        // The digit check also keeps names such as "latest" out of the pin; "Unknown" is rejected
        // again for when IsValidVersion accepts it.
        return PackageNames.IsValidVersion(v)
               && char.IsDigit(v[0])                  // rakamla başlamalı
               && !v.Equals("Unknown", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Listeyi değiştirmeyen salt okunur pin komutu.</summary>
    public static readonly string[] PinListArgs =
        ["pin", "list", "--accept-source-agreements", "--disable-interactivity"];

    /// <summary>Geri dönüş kaydı için geçen komut; tanınmayan eylemlerde null.</summary>
    public static string[]? UndoArgs(WingetPinUndo undo)
    {
        // Kayıt elde oynanmış olabilir; aşağıdaki PinAdd/PinRemove yine de denetler.
        if (!PackageNames.IsValidWingetId(undo.Id))
            return null;
        // An "unpin" whose type is neither Blocking nor Gating, or a Gating record without a
        // pinnable version, is restored as a pin with neither --version nor --blocking.
        return undo.Action switch
        {
            "pin" => PinRemoveArgs(undo.Id, undo.Source),
            // Blocking pin'i sürümsüz, yine blocking olarak geri koy.
            "unpin" when undo.PinType?.Equals("Blocking", StringComparison.OrdinalIgnoreCase) == true
                => PinAddArgs(undo.Id, null, undo.Source, blocking: true),
            // Sürüme kilitli (gating) pin, kilitli sürüm geçerliyse aynı sürümle geri konur.
            "unpin" when undo.PinType?.Equals("Gating", StringComparison.OrdinalIgnoreCase) == true
                         && IsPinnableVersion(undo.PinnedVersion) =>
                PinAddArgs(undo.Id, undo.PinnedVersion, undo.Source, blocking: false),
            "unpin" => PinAddArgs(undo.Id, null, undo.Source, blocking: false),
            _ => null
        };
    }

    /// <summary>
    /// Pin types other than gating and blocking fall to the default text.
    /// </summary>
    public static string DescribePin(WingetPin pin) => pin.PinType.ToLowerInvariant() switch
    {
        "gating" => pin.PinnedVersion is not null
            ? L.T($"{pin.PinnedVersion} sürümünde kalır")
            : L.T("sürümü kilitli"),
        "blocking" => L.T("hiç yükseltilmez"),
        _ => L.T("toplu yükseltmede atlanır")
    };
}
