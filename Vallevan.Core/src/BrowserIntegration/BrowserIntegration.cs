using System;
using System.Collections.Generic;
using System.IO;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;
using Vallevan.Core.Settings;

namespace Vallevan.Core.BrowserIntegration;

/// <summary>
/// Tarayici entegrasyonunun bir araya getirilmis hali: durum, kurma/kaldirma,
/// ac/kapa anahtari ve ayiklanmis eklenti klasorleri.
/// </summary>
public sealed class BrowserIntegration
{
    private readonly AppPaths _paths;

    /// <param name="paths">Vallevan'in ayar klasoru (stamp ve ac/kapa durumu).</param>
    /// <param name="plan">Hangi tarayicinin hangi dosya ya da anahtarla kaydedilecegi (saf veri).</param>
    /// <param name="hostPath">Yerel aracin tam yolu; bulunamadiysa null ve
    /// <paramref name="hostProblem"/> doludur.</param>
    /// <param name="hostProblem">Arac bulunamadiysa derdi; basariliysa null.</param>
    public BrowserIntegration(
        AppPaths paths, BrowserRegistrationPlan plan, string? hostPath, string? hostProblem,
        IManifestFileSystem files, INativeHostRegistry? registry, IBrowserPageOpener pages)
    {
        _paths = paths;
        HostPath = hostPath;
        HostProblem = hostProblem;
        Service = new BrowserIntegrationService(plan, files, registry);
        State = new BrowserIntegrationState(paths.ConfigDir);
        Pages = pages;
    }

    /// <summary>Yerel aracin tam yolu; arac yoksa null (o zaman HostProblem dolu).</summary>
    public string? HostPath { get; }

    /// <summary>Aracin neden bulunamadigi; basariliysa null.</summary>
    public string? HostProblem { get; }

    public BrowserIntegrationService Service { get; }

    public BrowserIntegrationState State { get; }

    public IBrowserPageOpener Pages { get; }

    /// <summary>Ayiklanmis eklenti klasorlerinin koku.</summary>
    public string ExtensionRoot => BrowserIntegrationPaths.ExtensionRoot(_paths.ConfigDir);

    /// <summary>Durum DENETLER (yazmaz); arac yoksa bos.</summary>
    public IReadOnlyList<RegistrationTargetStatus> Status()
        => HostPath is null ? Array.Empty<RegistrationTargetStatus>() : Service.Status();

    /// <summary>
    /// Acilista/manuel: once ayiklanmis eklenti klasorlerini yeniler. KAPALIYSA ya da
    /// arac yoksa hicbir sey yazmaz (null); aksi halde kurar.
    /// </summary>
    public RegistrationReport? EnsureRegistered()
    {
        // Refreshing runs even when the switch is off or the helper is missing, so unpacked
        // extension folders stay current in every case.
        RefreshPreparedExtensions();
        return State.Enabled && HostPath is not null ? Service.Register() : null;
    }

    /// <summary>
    /// Ayar ekraninin kaydi: ACIKSA kurar, KAPALIYSA kaldirir.
    /// Acarken arac yoksa null doner.
    /// </summary>
    public RegistrationReport? SetEnabled(bool enabled)
    {
        // The switch is saved before anything is registered, so the user's choice persists even if
        // registration later fails. The write result is ignored here.
        State.SetEnabled(enabled);
        // Turning the switch off removes entries even when no helper was found, since removal does
        // not need the helper's path.
        if (!enabled)
            return Service.Unregister();
        return HostPath is null ? null : Service.Register();
    }

    /// <summary>Kapatma butonu; <see cref="BrowserIntegrationService.Unregister"/> cagirir.</summary>
    public RegistrationReport Unregister() => Service.Unregister();

    /// <summary>Son baglanti damgasini okur (yazmaz).</summary>
    public ExtensionConnection? LastConnection => ExtensionConnection.Read(BrowserIntegrationPaths.StampFile(_paths.ConfigDir));

    /// <summary>
    /// Eklentiyi tarayiciya magazasiz yuklemek icin <see cref="ExtensionRoot"/> altina
    /// ayiklar ve yolunu dondurur.
    /// </summary>
    public string PrepareExtension(ExtensionVariant variant)
        => ExtensionBundle.Prepare(ExtensionRoot, variant);

    /// <summary>
    /// Kullanicinin daha once ayikladigi eklenti klasorlerini yeniden hazirlar;
    /// hic ayiklanmamis olanlara dokunmaz.
    /// </summary>
    public void RefreshPreparedExtensions()
    {
        foreach (var v in Enum.GetValues<ExtensionVariant>())
        {
            // Only variants the user has already unpacked are refreshed; new folders are never
            // created here.
            if (!Directory.Exists(Path.Combine(ExtensionRoot, ExtensionBundle.FolderName(v))))
                continue;
            try { ExtensionBundle.Prepare(ExtensionRoot, v); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Kilitli bir dosya acilisi durdurmamali; bir sonraki aciliste yeniden denenir.
                Console.Error.WriteLine($"[vallevan] tarayıcı eklentisi klasörü yenilenemedi: {e.Message}");
            }
        }
    }
}
