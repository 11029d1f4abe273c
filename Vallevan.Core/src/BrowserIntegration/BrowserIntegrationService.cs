/*
 * Checks, writes and removes the native-messaging registrations a plan describes: manifest files
 * through the injected file system and, when a registry is given, default values of keys under
 * HKCU. Status only reads, Register writes a manifest or key value only when it differs from the
 * expected one, and Unregister deletes. Each plan target yields one status, file targets first and
 * then keys, in plan order. I/O and access errors turn into Failed entries and do not stop the
 * loop. A report's Changed counts only the targets actually written or deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Vallevan.Core.BrowserIntegration;

/// <summary>
/// Durum + kurma/kaldirma.
/// </summary>
public sealed class BrowserIntegrationService
{
    /// <summary>
    /// Every manifest read, write, delete and presence check goes through this abstraction.
    /// </summary>
    private readonly IManifestFileSystem _files;
    /// <summary>
    /// When null, key targets are reported Skipped by Status and Register, and Missing by
    /// Unregister.
    /// </summary>
    private readonly INativeHostRegistry? _registry;

    public BrowserIntegrationService(BrowserRegistrationPlan plan, IManifestFileSystem files, INativeHostRegistry? registry)
    {
        _files = files;
        _registry = registry;
        Plan = plan;
    }

    public BrowserRegistrationPlan Plan { get; }

    /// <summary>Durumu DENETLER; yazmaz.</summary>
    public IReadOnlyList<RegistrationTargetStatus> Status()
    {
        var statuses = new List<RegistrationTargetStatus>();
        foreach (var file in Plan.Files)
            statuses.Add(FileStatus(file));
        foreach (var key in Plan.Keys)
            statuses.Add(KeyStatus(key));
        return statuses;
    }

    /// <summary>
    /// Kurar: kurulu tarayicilarin manifestlerini ve plandaki anahtarlari yazar; zaten guncel olani
    /// yeniden yazmaz. Tarayicisi olmayan hedef <see cref="RegistrationState.Skipped"/> kalir.
    /// </summary>
    public RegistrationReport Register()
    {
        var statuses = new List<RegistrationTargetStatus>();
        var changed = 0;

        foreach (var file in Plan.Files)
        {
            // A target with presence directories is written only if at least one of them exists.
            // An empty list means it is always written. Example: two listed folders, neither
            // present, gives Skipped and no write.
            if (file.PresenceDirectories.Count > 0 && !file.PresenceDirectories.Any(_files.DirectoryExists))
            {
                statuses.Add(new RegistrationTargetStatus(file.Id, file.Browsers, file.Path, RegistrationState.Skipped));
                continue;
            }
            try
            {
                // The expected text is rebuilt and compared as a whole string. A file that differs
                // only in whitespace counts as stale and is rewritten.
                var content = NativeHostManifest.Build(file.Family, Plan.HostPath);
                // A missing file reads as null, so it never equals the content and is created.
                if (_files.ReadText(file.Path) != content)
                {
                    _files.WriteText(file.Path, content);
                    changed++;
                }
                statuses.Add(new RegistrationTargetStatus(file.Id, file.Browsers, file.Path, RegistrationState.Registered));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The exception message becomes Detail, which the report's Errors shows as
                // "location: message".
                statuses.Add(new RegistrationTargetStatus(file.Id, file.Browsers, file.Path, RegistrationState.Failed, e.Message));
            }
        }

        foreach (var key in Plan.Keys)
        {
            // The HKCU prefix is only for display; the registry calls receive key.Key without it.
            var location = "HKCU\\" + key.Key;
            if (_registry is null)
            {
                statuses.Add(new RegistrationTargetStatus(key.Id, key.Browsers, location, RegistrationState.Skipped));
                continue;
            }
            try
            {
                // Paths are compared case-insensitively, so a value that differs only in letter
                // case is left alone and not counted.
                if (!string.Equals(_registry.GetDefaultValue(key.Key), key.ManifestPath, StringComparison.OrdinalIgnoreCase))
                {
                    _registry.SetDefaultValue(key.Key, key.ManifestPath);
                    changed++;
                }
                statuses.Add(new RegistrationTargetStatus(key.Id, key.Browsers, location, RegistrationState.Registered));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
            {
                statuses.Add(new RegistrationTargetStatus(key.Id, key.Browsers, location, RegistrationState.Failed, e.Message));
            }
        }

        // Example: two manifests already current plus one key rewritten gives Changed 1.
        return new RegistrationReport(statuses, changed);
    }

    /// <summary>
    /// Kapatma butonu: yalniz <see cref="BrowserIntegrationIds.HostName"/> adini tasiyan
    /// (ya da okunamayan) manifestleri ve plandaki anahtarlari siler. Her hedefi
    /// <see cref="RegistrationState.Missing"/>, hatada <see cref="RegistrationState.Failed"/>
    /// olarak raporlar.
    /// </summary>
    public RegistrationReport Unregister()
    {
        var statuses = new List<RegistrationTargetStatus>();
        var changed = 0;

        foreach (var file in Plan.Files)
        {
            try
            {
                var text = _files.ReadText(file.Path);
                if (text is not null)
                {
                    var read = NativeHostManifest.Read(text);
                    // Only a manifest whose name is the host name, or one that cannot be parsed,
                    // is deleted. Another host's file at the same path is kept. Delete returning
                    // false (file already gone) adds nothing to changed.
                    if ((read is null || read.Value.Item1 == BrowserIntegrationIds.HostName) && _files.Delete(file.Path))
                        changed++;
                }
                // Reported Missing even when a foreign manifest was left in place.
                statuses.Add(new RegistrationTargetStatus(file.Id, file.Browsers, file.Path, RegistrationState.Missing));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                statuses.Add(new RegistrationTargetStatus(file.Id, file.Browsers, file.Path, RegistrationState.Failed, e.Message));
            }
        }

        foreach (var key in Plan.Keys)
        {
            var location = "HKCU\\" + key.Key;
            if (_registry is null)
            {
                // Unlike Register, a missing registry counts as Missing here, since nothing can be
                // registered through it.
                statuses.Add(new RegistrationTargetStatus(key.Id, key.Browsers, location, RegistrationState.Missing));
                continue;
            }
            try
            {
                // Only a key that has a default value is deleted and counted.
                if (_registry.GetDefaultValue(key.Key) is not null)
                {
                    _registry.DeleteKey(key.Key);
                    changed++;
                }
                statuses.Add(new RegistrationTargetStatus(key.Id, key.Browsers, location, RegistrationState.Missing));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
            {
                statuses.Add(new RegistrationTargetStatus(key.Id, key.Browsers, location, RegistrationState.Failed, e.Message));
            }
        }

        return new RegistrationReport(statuses, changed);
    }

    /// <summary>
    /// Uses the same presence rule as Register, so Status and Register agree on which targets are
    /// Skipped.
    /// </summary>
    private RegistrationTargetStatus FileStatus(ManifestFileTarget file)
    {
        if (file.PresenceDirectories.Count > 0 && !file.PresenceDirectories.Any(_files.DirectoryExists))
            return new RegistrationTargetStatus(file.Id, file.Browsers, file.Path, RegistrationState.Skipped);

        try
        {
            var text = _files.ReadText(file.Path);
            if (text is null)
                return new RegistrationTargetStatus(file.Id, file.Browsers, file.Path, RegistrationState.Missing);
            // Registered only when the file text is identical to the freshly built manifest; any
            // other existing text is Outdated.
            if (text == NativeHostManifest.Build(file.Family, Plan.HostPath))
                return new RegistrationTargetStatus(file.Id, file.Browsers, file.Path, RegistrationState.Registered);

            // The detail is the second item NativeHostManifest.Read returns, or null when the text
            // does not parse.
            var read = NativeHostManifest.Read(text);
            return new RegistrationTargetStatus(
                file.Id, file.Browsers, file.Path, RegistrationState.Outdated, read?.Item2);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new RegistrationTargetStatus(file.Id, file.Browsers, file.Path, RegistrationState.Failed, e.Message);
        }
    }

    private RegistrationTargetStatus KeyStatus(RegistryKeyTarget key)
    {
        var location = "HKCU\\" + key.Key;
        if (_registry is null)
            return new RegistrationTargetStatus(key.Id, key.Browsers, location, RegistrationState.Skipped);
        try
        {
            var current = _registry.GetDefaultValue(key.Key);
            if (current is null)
                return new RegistrationTargetStatus(key.Id, key.Browsers, location, RegistrationState.Missing);
            // An Outdated key carries its current value as the detail, for comparison with the
            // expected manifest path.
            return string.Equals(current, key.ManifestPath, StringComparison.OrdinalIgnoreCase)
                ? new RegistrationTargetStatus(key.Id, key.Browsers, location, RegistrationState.Registered)
                : new RegistrationTargetStatus(key.Id, key.Browsers, location, RegistrationState.Outdated, current);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return new RegistrationTargetStatus(key.Id, key.Browsers, location, RegistrationState.Failed, e.Message);
        }
    }
}
