using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using Vallevan.Core.Localization;
using Vallevan.Core.Platform;

namespace Vallevan.Windows.Platform;

/// <summary>
/// Registry writes for the UI. Values under HKLM need Administrator when the
/// process is not already elevated; those go through <c>reg.exe</c> behind a
/// UAC prompt.
///
/// Values that need no elevation are written directly, one by one. Values
/// that need elevation are gathered into ONE import script, so a batch costs
/// a single UAC prompt.
/// </summary>
public sealed class RegistryEditor
{
    private readonly IRegistry _registry;
    private readonly IPrivilegedRunner _privileged;
    private readonly string _scriptDirectory;

    public RegistryEditor(IRegistry registry, IPrivilegedRunner privileged, string scriptDirectory)
    {
        _registry = registry;
        _privileged = privileged;
        _scriptDirectory = scriptDirectory;
    }

    /// <summary>True for HKLM when the process is not already elevated.
    /// Exposed so the page can label a switch that will trigger the UAC prompt.</summary>
    public bool NeedsElevation(RegistryRoot root) =>
        root == RegistryRoot.LocalMachine && !_privileged.IsAlreadyElevated;

    /// <summary>
    /// Removes value names and, for entries with no <c>ValueName</c>, whole
    /// keys. Non-elevated entries first; elevated ones in one import script.
    /// Failures are collected rather than thrown so the remaining entries
    /// are still processed.
    /// </summary>
    public async Task<RegistryEditOutcome> DeleteAsync(
        IReadOnlyList<RegistryDeletion> deletions, CancellationToken ct)
    {
        var failures = new List<string>();
        int applied = 0;

        // The list is split with the same predicate used for single writes. Entries under HKLM are
        // written directly when the process is already elevated.
        var hkcu = deletions.Where(d => !NeedsElevation(d.Root)).ToList();
        var hklm = deletions.Where(d => NeedsElevation(d.Root)).ToList();

        foreach (var d in hkcu)
        {
            // Cancellation is checked only between non-elevated entries. An entry already started
            // completes, and the exception reaches the caller instead of becoming a message.
            ct.ThrowIfCancellationRequested();
            try
            {
                if (d.IsKey) _registry.DeleteKeyTree(d.Root, d.Key);
                else _registry.DeleteValue(d.Root, d.Key, d.ValueName!);
                applied++;
            }
            catch (Exception e) when (
                e is UnauthorizedAccessException or System.Security.SecurityException
                   or IOException or ArgumentException)
            {
                failures.Add($"{d}: {e.Message}");
            }
        }

        if (hklm.Count > 0)
        {
            if (!_privileged.IsAvailable)
            {
                // The counts and failures from the non-elevated deletions are still returned, so
                // the caller sees partial progress.
                failures.Add(L.T("Yönetici yetkisi gerekiyor ve yükseltme bu makinede kullanılamıyor."));
                return new RegistryEditOutcome(applied, failures);
            }

            string script;
            try
            {
                Directory.CreateDirectory(_scriptDirectory);
                // Second-resolution stamp: two deletion runs within the same second produce the
                // same file name, and the later script overwrites the earlier one.
                var runId = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                script = Path.Combine(_scriptDirectory, $"{runId}-sil.reg");
                RegFileWriter.WriteScript(script, RegFileWriter.BuildDeletionScript(hklm));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                failures.Add(L.T($"Silme betiği yazılamadı: {e.Message}"));
                return new RegistryEditOutcome(applied, failures);
            }

            var elevated = await _privileged
                .RunAsync("reg.exe", ["import", script], ct, TimeSpan.FromMinutes(2))
                .ConfigureAwait(false);

            if (!elevated.Success)
            {
                // Exit code 1223 is reported as a cancelled elevation prompt, not as an import
                // error, so the user sees a cancellation message.
                failures.Add(elevated.ExitCode == WindowsPrivilegedRunner.ErrorCancelled
                    ? L.T("Yetki yükseltme iptal edildi.")
                    : L.T($"reg import başarısız: {elevated.ErrorSummary}"));
            }
            else
            {
                // A successful import is not taken on trust. Each entry is read back, and it
                // counts as applied only if the key or value is really gone.
                foreach (var d in hklm)
                {
                    bool gone = d.IsKey
                        ? !_registry.KeyExists(d.Root, d.Key)
                        : !_registry.ValueExists(d.Root, d.Key, d.ValueName);
                    if (gone) applied++;
                    else failures.Add(L.T($"{d}: silinemedi."));
                }
            }
        }

        return new RegistryEditOutcome(applied, failures);
    }

    /// <summary>
    /// Single-value write. Returns an error message on failure/cancellation,
    /// <c>null</c> on success.
    /// </summary>
    public async Task<string?> SetValueAsync(
        RegistryRoot root, string key, string name, object value,
        RegistryValueType type, CancellationToken ct)
    {
        if (!NeedsElevation(root))
        {
            try
            {
                _registry.SetValue(root, key, name, value, type);
                return null;
            }
            catch (Exception e) when (
                e is UnauthorizedAccessException or System.Security.SecurityException
                   or IOException or ArgumentException)
            {
                return e.Message;
            }
        }

        // For elevated writes, each value goes through its own reg.exe call and therefore its own
        // UAC prompt.
        var (regType, regData) = ToRegAdd(value, type);
        var args = new List<string>
        {
            "add", RegistryRootNames.Display(root, key),
            "/v", name, "/t", regType, "/d", regData, "/f",
        };
        var result = await _privileged
            .RunAsync("reg.exe", args, ct, TimeSpan.FromMinutes(2))
            .ConfigureAwait(false);
        // A null return means success. Any failure, including the cancelled-prompt code 1223,
        // comes back as a message.
        return result.Success ? null
            : result.ExitCode == WindowsPrivilegedRunner.ErrorCancelled
                ? L.T("Yetki yükseltme iptal edildi.")
                : result.ErrorSummary;
    }

    /// <summary>
    /// Applies several values together. The non-elevated writes go through
    /// <see cref="SetValueAsync"/> one by one, the elevated ones through ONE
    /// import script, so a batch costs at most one UAC prompt.
    /// </summary>
    public async Task<string?> SetValuesAsync(
        IReadOnlyList<RegistryAssignment> assignments, CancellationToken ct)
    {
        var hkcu = assignments.Where(a => !NeedsElevation(a.Root)).ToList();
        var hklm = assignments.Where(a => NeedsElevation(a.Root)).ToList();
        var failures = new List<string>();

        foreach (var a in hkcu)
        {
            var err = await SetValueAsync(a.Root, a.Key, a.Name, a.Value, a.Type, ct)
                .ConfigureAwait(false);
            if (err is not null) failures.Add($"{RegistryRootNames.Display(a.Root, a.Key)}\\{a.Name}: {err}");
        }

        if (hklm.Count > 0)
        {
            if (!_privileged.IsAvailable)
            {
                // Returning here drops any failures already collected from the non-elevated
                // writes. Only the elevation message reaches the caller.
                return L.T("Yönetici yetkisi gerekiyor ve yükseltme bu makinede kullanılamıyor.");
            }

            string script;
            try
            {
                Directory.CreateDirectory(_scriptDirectory);
                // Milliseconds are in the stamp, so batches written less than a second apart still
                // get their own script files.
                var runId = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
                script = Path.Combine(_scriptDirectory, $"{runId}-yaz.reg");
                RegFileWriter.WriteScript(script, RegFileWriter.BuildSetScript(hklm));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return L.T($"Betik yazılamadı: {e.Message}");
            }

            var elevated = await _privileged
                .RunAsync("reg.exe", ["import", script], ct, TimeSpan.FromMinutes(2))
                .ConfigureAwait(false);
            // The batch is treated as all-or-nothing. A successful import adds nothing to
            // failures, and nothing is read back per value.
            if (!elevated.Success)
            {
                failures.Add(elevated.ExitCode == WindowsPrivilegedRunner.ErrorCancelled
                    ? L.T("Yetki yükseltme iptal edildi.")
                    : L.T($"reg import başarısız: {elevated.ErrorSummary}"));
            }
        }

        // Messages are joined into one line, for example "a: x · b: y". An empty list returns
        // null.
        return failures.Count == 0 ? null : string.Join(" · ", failures);
    }

    /// <summary>
    /// Maps a <see cref="RegistryValueType"/> + boxed value to the
    /// <c>/t</c> and <c>/d</c> pair <c>reg.exe</c> expects.
    /// </summary>
    /// <remarks>
    /// Text is passed through verbatim; no quoting or escaping is applied.
    /// </remarks>
    public static (string RegType, string Data) ToRegAdd(object value, RegistryValueType type) =>
        type switch
        {
            RegistryValueType.DWord => ("REG_DWORD",
                Convert.ToInt64(value, CultureInfo.InvariantCulture)
                    .ToString(CultureInfo.InvariantCulture)),
            RegistryValueType.QWord => ("REG_QWORD",
                Convert.ToInt64(value, CultureInfo.InvariantCulture)
                    .ToString(CultureInfo.InvariantCulture)),
            RegistryValueType.Binary => ("REG_BINARY", Convert.ToHexString((byte[])value)),
            RegistryValueType.ExpandString => ("REG_EXPAND_SZ", value.ToString() ?? ""),
            RegistryValueType.MultiString => ("REG_MULTI_SZ", string.Join(@"\0", (string[])value)),
            _ => ("REG_SZ", value.ToString() ?? ""),
        };
}
