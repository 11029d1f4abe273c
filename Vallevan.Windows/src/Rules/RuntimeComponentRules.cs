/*
 * Works out whether the Visual C++ 2015+ runtimes (x64 and x86) and the legacy DirectX helper DLLs
 * are present, and turns that into findings that can offer a winget install. Read gathers a
 * RuntimeProbe from the registry and from file checks, which it receives as parameters. VcStatus
 * and StatusOf classify each Catalog entry from that probe. Evaluate turns each classification
 * into one DriverCheck. WingetArgs builds the install command line, and Succeeded judges the
 * result by the status read again afterwards. Two small records for UAC and auto-logon state
 * follow the class.
 */
using System.Globalization;
using Vallevan.Core.Localization;
using Vallevan.Core.Migration;
using Vallevan.Core.Modules;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Rules;

/// <summary>
/// Oyun/uygulama çalışma zamanları. Vallevan bunları kendisi dağıtmaz: Microsoft'un
/// Visual C++ ve DirectX paketlerinin kendi kimliklerini winget'ten açıkça indirir.
/// Kimlik burada sabitlenir; dışarıdan veriyle değiştirilmez (kabuk enjeksiyonu olmaz).
/// </summary>
public static class RuntimeComponentRules
{
    /// <summary>
    /// These pages back the "download-page" action that Evaluate attaches to every missing or
    /// outdated finding.
    /// </summary>
    public const string VcPage = "https://learn.microsoft.com/cpp/windows/latest-supported-vc-redist";
    public const string DirectXPage = "https://www.microsoft.com/download/details.aspx?id=35";

    /// <summary>
    /// Both keys are read under LocalMachine. The x86 runtime is looked up under the WOW6432Node
    /// view.
    /// </summary>
    public const string VcX64Key = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";
    public const string VcX86Key = @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x86";

    /// <summary>
    /// Finding keys are this prefix plus the component id, for example "runtime:directx".
    /// </summary>
    public const string FindingPrefix = "runtime:";
    public const string ActionInstall = "install-runtime";

    /// <summary>
    /// All registry and file access goes through the parameters, so the probe can run against
    /// fakes. systemRoot is only combined with fixed folder names.
    /// </summary>
    public static RuntimeProbe Read(IRegistry registry, Func<string, bool> fileExists, string systemRoot)
    {
        var system32 = Path.Combine(systemRoot, "System32");
        var syswow64 = Path.Combine(systemRoot, "SysWOW64");

        // Registry values win over files. Files are consulted only when the Installed value is not
        // 1.
        VcRuntimeState Vc(string key, Func<bool> filesPresent)
        {
            var installed = registry.GetInt32(RegistryRoot.LocalMachine, key, "Installed") == 1;
            string? version = null;
            if (installed)
            {
                var major = registry.GetInt32(RegistryRoot.LocalMachine, key, "Major");
                var minor = registry.GetInt32(RegistryRoot.LocalMachine, key, "Minor");
                var build = registry.GetInt32(RegistryRoot.LocalMachine, key, "Bld");
                var rbld = registry.GetInt32(RegistryRoot.LocalMachine, key, "Rbld");
                // Example: Major 14, Minor 40, Bld 33810 with Rbld absent gives "14.40.33810.0".
                // If any of the first three values is missing, the Version string is normalized
                // instead. InvariantCulture keeps the text free of locale formatting.
                version = major is { } ma && minor is { } mi && build is { } b
                    ? string.Create(CultureInfo.InvariantCulture, $"{ma}.{mi}.{b}.{rbld ?? 0}")
                    : NormalizeVersion(registry.GetString(RegistryRoot.LocalMachine, key, "Version"));
            }

            // Anayasa: kayıt defteri tam görünmüyorsa değeri bilinmez; dosyalar kanıt olur.
            if (!installed && filesPresent())
            {
                // When only the DLLs prove installation, version stays null, so VcStatus reports
                // Present rather than Outdated.
                installed = true;
            }
            return new VcRuntimeState(installed, version);
        }

        // Both DLLs must exist in the folder for the file evidence to count.
        var vcX64 = Vc(VcX64Key, () =>
            fileExists(Path.Combine(system32, "vcruntime140.dll")) && fileExists(Path.Combine(system32, "msvcp140.dll")));
        var vcX86 = Vc(VcX86Key, () =>
            fileExists(Path.Combine(syswow64, "vcruntime140.dll")) && fileExists(Path.Combine(syswow64, "msvcp140.dll")));

        // Each missing DLL is recorded per folder, for example "SysWOW64\xinput1_3.dll". That
        // gives at most twelve entries: six files in two folders.
        var missingDx = new List<string>();
        foreach (var (dir, label) in new[] { (system32, "System32"), (syswow64, "SysWOW64") })
        {
            foreach (var file in DirectXFiles)
            {
                if (!fileExists(Path.Combine(dir, file)))
                {
                    missingDx.Add(label + "\\" + file);
                }
            }
        }

        return new RuntimeProbe(vcX64, vcX86, missingDx);
    }

    /// <summary>Registry'deki 14.40.x.x gösterimini bir sürüme çevirir.</summary>
    public static string? NormalizeVersion(string? raw)
        => string.IsNullOrWhiteSpace(raw) || !Version.TryParse(raw.Trim().TrimStart('v', 'V'), out var version)
            ? null
            : version.ToString();

    public static RuntimeStatus VcStatus(VcRuntimeState state)
    {
        if (!state.Installed)
        {
            return RuntimeStatus.Missing;
        }
        // Sürüm okunamadıysa kurulu sayılır (korkutmadan).
        return Version.TryParse(state.Version, out var v) && v < MinimumVcVersion
            ? RuntimeStatus.Outdated
            : RuntimeStatus.Present;
    }

    /// <summary>
    /// Dispatch is by id string, so any id outside these three is reported Present. DirectX is
    /// Missing if even one listed file is absent in either folder.
    /// </summary>
    public static RuntimeStatus StatusOf(RuntimeComponent c, RuntimeProbe p) => c.Id switch
    {
        "vcredist-x64" => VcStatus(p.VcX64),
        "vcredist-x86" => VcStatus(p.VcX86),
        "directx" => p.MissingDirectXFiles.Count == 0 ? RuntimeStatus.Present : RuntimeStatus.Missing,
        _ => RuntimeStatus.Present,
    };

    /// <summary>
    /// Winget komut satırı. Kimlik sabittir ve üçü de Microsoft paketleridir.
    /// </summary>
    public static string[] WingetArgs(RuntimeComponent c)
    {
        // The id is validated before any argument is built, and an invalid id throws instead of
        // yielding a command.
        if (!PackageNames.IsValidWingetId(c.WingetId))
        {
            throw new ArgumentException("Geçersiz winget kimliği: " + c.WingetId, nameof(c));
        }
        // Arguments stay separate array elements rather than one command string. The component's
        // extra arguments go between the fixed source selection and the silent and agreement
        // flags.
        var args = new List<string>
        {
            "install",
            "--id", c.WingetId,
            "--exact",
            "--source", "winget",
        };
        args.AddRange(c.ExtraArgs);
        args.Add("--silent");
        args.Add("--accept-package-agreements");
        args.Add("--accept-source-agreements");
        args.Add("--disable-interactivity");
        return [.. args];
    }

    /// <summary>Sayfa gösterilirken çevrilir; eşleme anahtar olduğu için sabittir.</summary>
    public static string Group => L.T("Oyun ve uygulama bileşenleri");

    /// <summary>
    /// The id string must match the cases in StatusOf and in Evaluate's version switch, or the
    /// component falls into their default branches.
    /// </summary>
    public static readonly RuntimeComponent VcX64 = new(
        "vcredist-x64", "Microsoft Visual C++ 2015-2022 Redistributable (x64)",
        "Microsoft.VCRedist.2015+.x64", [], VcPage);
    public static readonly RuntimeComponent VcX86 = new(
        "vcredist-x86", "Microsoft Visual C++ 2015-2022 Redistributable (x86)",
        "Microsoft.VCRedist.2015+.x86", [], VcPage);
    public static readonly RuntimeComponent DirectX = new(
        "directx", "DirectX End-User Runtime (June 2010)",
        "Microsoft.DirectX", ["--installer-type", "exe"], DirectXPage);

    /// <summary>
    /// Evaluate walks this list in order, so it also sets the order of the findings.
    /// </summary>
    public static readonly IReadOnlyList<RuntimeComponent> Catalog = [VcX64, VcX86, DirectX];

    /// <summary>Visual Studio 2022 17.10 ve sonrası için gerekli asgari VC++ sürümü.</summary>
    public static readonly Version MinimumVcVersion = new(14, 40, 0, 0);

    /// <summary>
    /// For DirectX to count as Present, every name here must exist in both System32 and SysWOW64.
    /// </summary>
    public static readonly IReadOnlyList<string> DirectXFiles =
    [
        "d3dx9_43.dll", "d3dx10_43.dll", "d3dx11_43.dll", "d3dcompiler_43.dll", "xinput1_3.dll", "XAudio2_7.dll",
    ];

    /// <summary>
    /// Mutlak kural: yoklama salt okunur. Dışarı hiçbir yere istek atılmaz; durum
    /// yalnız işletim sistemindeki dosyalardan ve kayıt defterinden okunur.
    /// </summary>
    public static IReadOnlyList<DriverCheck> Evaluate(RuntimeProbe probe, bool wingetAvailable)
    {
        var checks = new List<DriverCheck>();
        foreach (var c in Catalog)
        {
            var status = StatusOf(c, probe);
            var key = FindingPrefix + c.Id;
            // The download action is built for every component but is attached only to the missing
            // or outdated findings.
            var download = new DriverAction("download-page", L.T("İndirme sayfasını aç"), c.DownloadPage, false);
            // Only the Visual C++ entries carry a version. DirectX always gets null here.
            var version = c.Id switch
            {
                "vcredist-x64" => probe.VcX64.Version,
                "vcredist-x86" => probe.VcX86.Version,
                _ => (string?)null,
            };

            // Present yields an Info finding with no actions. Its text depends on whether a
            // version was read or only the files were found.
            if (status == RuntimeStatus.Present)
            {
                checks.Add(new DriverCheck(key, Group, L.T($"{c.Name}: kurulu"),
                    version is null ? L.T("Gereken dosyalar sistem klasörlerinde.") : L.T($"Sürüm {version}."),
                    Severity.Info, true, DriverFix.None, null, null, null, false, null));
                continue;
            }

            // The DirectX reason names at most four missing files. For example, six missing files
            // show four names followed by ", …".
            var reason = c.Id == "directx"
                ? L.T($"Eski oyunların istediği DirectX 9/10/11 yardımcı dosyaları eksik ({string.Join(", ", probe.MissingDirectXFiles.Take(4))}{(probe.MissingDirectXFiles.Count > 4 ? ", …" : "")}). Windows 10/11'deki DirectX 12 bunların yerine geçmez; eksikse oyun \"d3dx9_43.dll bulunamadı\" hatası verir.")
                : L.T("Visual C++ ile yazılmış birçok program ve oyun bunu ister; yoksa \"VCRUNTIME140.dll bulunamadı\" hatası verir.");
            var title = status == RuntimeStatus.Outdated
                ? L.T($"{c.Name}: eski sürüm")
                : L.T($"{c.Name}: eksik");
            // Only Visual C++ can reach Outdated, because DirectX status is only Present or
            // Missing. ToString(2) prints the minimum as "14.40".
            if (status == RuntimeStatus.Outdated)
            {
                reason = L.T($"Kurulu sürüm {version}; Visual Studio 2022 17.10 ve sonrasıyla derlenen programlar {MinimumVcVersion.ToString(2)} ve sonrasını ister, eskisiyle çökebilir.");
            }
            // Without winget, the finding carries only the download action and DriverFix.None, so
            // nothing can be applied automatically.
            if (!wingetAvailable)
            {
                checks.Add(new DriverCheck(key, Group, title,
                    L.T($"{reason} winget bulunamadığı için Vallevan kuramıyor; Microsoft'un sayfasından indirip kurun."),
                    Severity.Medium, false, DriverFix.None, [download], null, null, false,
                    L.T($"{c.Name} paketini Microsoft'un indirme sayfasından kurun.")));
                continue;
            }

            // The label is "Update" for Outdated and "Install" otherwise. The finding then carries
            // the component in Runtime and is marked AutoApply.
            var install = new DriverAction(ActionInstall,
                status == RuntimeStatus.Outdated ? L.T("Güncelle") : L.T("Kur"), null, true);
            checks.Add(new DriverCheck(key, Group, title,
                L.T($"{reason} Vallevan winget ile Microsoft'un kendi paketini kurar ({c.WingetId}); paket lisansı kurulumda kabul edilir."),
                Severity.Medium, false, DriverFix.InstallRuntime, [install, download],
                null, null, true, null)
            { Runtime = c, AutoApply = true });
        }
        return checks;
    }

    /// <summary>
    /// Success depends only on no timeout and a status of Present after installing. The exit code
    /// does not decide it.
    /// </summary>
    public static bool Succeeded(int exitCode, bool timedOut, RuntimeStatus after)
        => !timedOut && after == RuntimeStatus.Present;

    /// <summary>
    /// Non-zero codes are shown as 8-digit unsigned hex, so -1 becomes "0xFFFFFFFF" and 1 becomes
    /// "0x00000001".
    /// </summary>
    public static string ExitText(int exitCode)
        => exitCode == 0 ? "0" : "0x" + unchecked((uint)exitCode).ToString("X8", CultureInfo.InvariantCulture);
}

/// <summary>
/// Both values are nullable, and Unknown sets both to null.
/// </summary>
public sealed record UacState(int? EnableLua, int? ConsentPromptBehaviorAdmin)
{
    public static readonly UacState Unknown = new(null, null);
}
/// <summary>
/// Unknown holds a null AutoAdminLogon and no default password.
/// </summary>
public sealed record AutoLogonState(string? AutoAdminLogon, bool HasDefaultPassword)
{
    public static readonly AutoLogonState Unknown = new(null, false);
}
