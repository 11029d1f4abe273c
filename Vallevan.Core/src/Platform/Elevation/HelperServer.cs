/*
 * Runs the request loop of an elevated helper process: each input line is parsed as a JSON
 * request, dispatched through HandleAsync, and answered with one JSON line that is flushed at
 * once. Apart from ping and exit, every operation checks HelperPolicy before it touches the
 * system, and unknown operations are refused. Parse errors and handler exceptions become failure
 * responses, so the loop keeps serving. Cancellation is rethrown to the caller, while end of
 * input, an exit request or a cancelled token observed at the loop top ends with 0.
 */
using System.Text;
using System.Text.Json.Serialization;
using Vallevan.Core.Localization;

namespace Vallevan.Core.Platform.Elevation;

/// <summary>
/// Yetkili yardımcı sürecin istek döngüsü: her satır bir JSON istek, her yanıt bir JSON satır.
/// </summary>
public static class HelperServer
{
    public static async Task<int> RunAsync(
        TextReader input, TextWriter output, HelperPolicy policy, CommandRunner runner,
        CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            string? line = await input.ReadLineAsync(ct).ConfigureAwait(false);
            // A null line means end of stream, and it is the normal way the loop stops when the
            // client goes away.
            if (line is null) return 0;            // istemci pipe'ı kapattı → sessizce çık
            // Blank lines get no response at all, so a client must not wait for a reply to one.
            if (string.IsNullOrWhiteSpace(line)) continue;

            HelperRequest? request;
            try { request = HelperJson.Deserialize<HelperRequest>(line); }
            catch (Exception ex)
            {
                // A malformed line still gets exactly one reply, which keeps requests and
                // responses paired one-to-one on the pipe.
                await WriteAsync(output, HelperResponse.Fail(L.T($"İstek çözümlenemedi: {ex.Message}")))
                    .ConfigureAwait(false);
                continue;
            }
            // A request that deserializes to null, such as the literal JSON null, is dropped
            // without any response.
            if (request is null) continue;
            if (request.Op == "exit")
            {
                // Exit is acknowledged before returning, so a client waiting for its reply is not
                // left blocked.
                await WriteAsync(output, HelperResponse.Success("")).ConfigureAwait(false);
                return 0;
            }

            HelperResponse response;
            // OperationCanceledException is rethrown so cancellation ends the loop instead of
            // being reported as an ordinary failure.
            try { response = await HandleAsync(request, policy, runner, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { response = HelperResponse.Fail(ex.Message); }
            await WriteAsync(output, response).ConfigureAwait(false);
        }
        return 0;
    }

    private static async Task WriteAsync(TextWriter output, HelperResponse response)
    {
        await output.WriteLineAsync(HelperJson.Serialize(response)).ConfigureAwait(false);
        // Flushing after every line makes the response visible to the reading client immediately
        // rather than leaving it in the writer's buffer.
        await output.FlushAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Tek işlem. Silme ve yazma yalnız politikanın izin verdiği yollarda yapılır; komutlar yalnız
    /// politikanın çözdüğü yürütülebilirlerle ve izinli ortam değişkenleriyle çalışır.
    /// Bilinmeyen işlem reddedilir.
    /// </summary>
    public static async Task<HelperResponse> HandleAsync(
        HelperRequest request, HelperPolicy policy, CommandRunner runner, CancellationToken ct)
    {
        switch (request.Op)
        {
            case "ping":
                return HelperResponse.Success("pong");

            case "run":
            {
                // A null File is treated as the empty string. The plain executable lookup is tried
                // first, and only if that returns null is the exact command with its arguments
                // checked.
                string? resolved = policy.ResolveExecutable(request.File ?? "")
                    ?? policy.ResolveExactCommand(request.File ?? "", request.Args);
                if (resolved is null)
                    return HelperResponse.Fail(L.T($"Bu program yardımcı süreçte çalıştırılamaz: {request.File}"),
                        126);

                // İstenen her değişkenin izin listesinde olması şart.
                IReadOnlyDictionary<string, string>? env = null;
                if (request.Env is not null)
                {
                    // The first key missing from the allowlist rejects the whole request with code
                    // 126 before anything runs. An empty Env passes and is forwarded as an empty
                    // dictionary, not as null.
                    foreach (string key in request.Env.Keys)
                        if (!policy.AllowedEnvironment.Contains(key))
                            return HelperResponse.Fail(L.T($"İzin verilmeyen ortam değişkeni: {key}"),
                                126);
                    env = request.Env;
                }

                // The timeout is clamped to 1..7200 seconds, so a TimeoutSeconds of 0 becomes 1 s
                // and 10000 becomes 7200 s.
                CommandResult result = await runner.RunAsync(resolved, request.Args, ct,
                    timeout: TimeSpan.FromSeconds(Math.Clamp(request.TimeoutSeconds, 1, 7200)),
                    stdin: request.Stdin, environment: env).ConfigureAwait(false);
                return new HelperResponse
                {
                    Ok = result.Success,
                    Code = result.ExitCode,
                    Out = result.StdOut,
                    // Zaman aşımı tanısı elde tutulan stderr SONUNU gösterirdi — anlamsız.
                    Err = result.TimedOut ? L.T("Komut zaman aşımına uğradı.") : result.StdErr,
                };
            }

            case "rm":
            {
                // Yalnız düzenli dosyalar silinir; klasörler reddedilir, sembolik bağlantıların
                // hedefine gidilmez.
                long bytes = 0;
                int removed = 0;
                var errors = new List<string>();
                // Each path is handled on its own: a refused or failed path adds an error and the
                // loop moves on. Out reports count and bytes separated by a tab, so deleting files
                // of 100 and 50 bytes gives "2\t150".
                foreach (string path in request.Paths)
                {
                    if (!policy.MayDelete(path)) { errors.Add(L.T($"izin yok: {path}")); continue; }
                    try
                    {
                        if (Directory.Exists(path))
                        {
                            errors.Add(L.T($"klasör silinmez: {path}"));
                            continue;
                        }
                        var fi = new FileInfo(path);
                        // A path that no longer exists is neither counted nor reported as an
                        // error.
                        if (!fi.Exists) continue; // zaten yok — hedef kalktı
                        // Yeniden ayrıştırma noktasıysa (sembolik bağlantı) boyutu sayılmaz.
                        bool isLink = (fi.Attributes & FileAttributes.ReparsePoint) != 0;
                        // The size is read before Delete, but it is added to the totals only after
                        // Delete succeeds, so a failed deletion counts nothing.
                        long length = isLink ? 0 : fi.Length;
                        fi.Delete();
                        bytes += length;
                        removed++;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        errors.Add($"{path}: {ex.Message}");
                    }
                }
                return new HelperResponse
                {
                    Ok = errors.Count == 0,
                    Code = errors.Count == 0 ? 0 : 1,
                    Out = $"{removed}\t{bytes}",
                    Err = string.Join("\n", errors),
                };
            }

            case "write":
            {
                string file = request.File ?? "";
                if (!policy.MayWrite(file))
                    return HelperResponse.Fail(L.T($"Bu dosya yardımcı süreçle yazılamaz: {file}"),
                        126);
                // Missing parent directories are created, and WriteAllTextAsync replaces any
                // existing content.
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // A null Content writes an empty file.
                await File.WriteAllTextAsync(file, request.Content ?? "", ct).ConfigureAwait(false);
                // Dosya herkesçe okunabilir kalsın; izinler açıkça verilir.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite
                        | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
                return HelperResponse.Success("");
            }

            case "write-sysfs":
                return await WriteSysfsAsync(request, policy, ct).ConfigureAwait(false);

            case "install-deb":
                return await InstallUpdatePackageAsync(request, policy, runner, ct).ConfigureAwait(false);

            case "restart-services":
                return await RestartOutdatedServicesAsync(request, policy, runner, ct).ConfigureAwait(false);

            default:
                return HelperResponse.Fail(L.T($"Bilinmeyen işlem: {request.Op}"));
        }
    }

    private static async Task<HelperResponse> WriteSysfsAsync(
        HelperRequest request, HelperPolicy policy, CancellationToken ct)
    {
        string file = request.File ?? "";
        // The value is trimmed before the policy check, so the policy judges exactly the text that
        // is written.
        string value = (request.Content ?? "").Trim();
        if (!policy.MayWriteSysfs(file, value))
            return HelperResponse.Fail(L.T($"Bu değer yardımcı süreçle yazılamaz: {file} = {value}"),
                126);
        // A node missing on this system is reported separately. FileMode.Truncate also requires
        // the file to exist.
        if (!File.Exists(file))
            return HelperResponse.Fail(L.T($"Bu sistemde yok: {file}"));
        try
        {
            // Tamponsuz, tek yazmayla yaz; RW paylaşımı: hedef düğüm başka bir süreçte açık olabilir.
            await using var stream = new FileStream(file, FileMode.Truncate, FileAccess.Write,
                FileShare.ReadWrite, 0);
            // Encoding.ASCII turns any non-ASCII character into '?'.
            await stream.WriteAsync(Encoding.ASCII.GetBytes(value), ct).ConfigureAwait(false);
            return HelperResponse.Success("");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return HelperResponse.Fail(L.T($"Yazılamadı ({file}): {ex.Message}"));
        }
    }

    /// <summary>
    /// Güncelleme paketini (.deb) kurar: dosya politikaca izinli, düzenli ve boyutu sınırlı
    /// olmalı; özel bir geçici klasöre kopyalanırken SHA-256 özeti verilen değerle karşılaştırılır;
    /// paket adı dpkg-deb ile doğrulanır ve kurulum bu kopyayla yapılır.
    /// </summary>
    private static async Task<HelperResponse> InstallUpdatePackageAsync(
        HelperRequest request, HelperPolicy policy, CommandRunner runner, CancellationToken ct)
    {
        string file = request.File ?? "";
        if (!policy.MayInstallPackage(file))
            return HelperResponse.Fail(L.T($"Bu paket yardımcı süreçle kurulamaz: {file}"));
        // The expected hash format is validated before any file work is done.
        if (!Update.Sha256Sums.IsHex(request.Sha256))
            return HelperResponse.Fail(L.T("Paketin özeti geçersiz."));

        var source = new FileInfo(file);
        // Symbolic links and other reparse points are refused, so only a regular file at the given
        // path is read.
        if (!source.Exists || source.LinkTarget is not null
                           || source.Attributes.HasFlag(FileAttributes.ReparsePoint))
            return HelperResponse.Fail(L.T("Paket bulunamadı ya da düzenli bir dosya değil."));
        if (source.Length <= 0 || source.Length > policy.MaxUpdatePackageBytes)
            return HelperResponse.Fail(L.T("Paketin boyutu beklenmedik."));

        // Each entry in UpdatePackageCommands holds a program name followed by its arguments. The
        // first entry whose program FindTrusted can locate is used, and if none is found the
        // default tuple has a null Executable and the install fails.
        string? dpkgDeb = policy.FindTrusted("dpkg-deb");
        (string[] Command, string? Executable) installer = policy.UpdatePackageCommands
            .Select(command => (Command: command, Executable: policy.FindTrusted(command[0])))
            .FirstOrDefault(x => x.Executable is not null);
        if (dpkgDeb is null || installer.Executable is null)
            return HelperResponse.Fail(L.T("dpkg-deb ya da paket kurucu (apt-get/dpkg) bulunamadı."));

        // Once created, the temporary directory is removed in the finally block on every later
        // exit, including the early returns below.
        string temp = Directory.CreateTempSubdirectory("vallevan-guncelleme-").FullName;
        try
        {
            string privatePath = Path.Combine(temp, source.Name);
            string actualSha;
            // Copying and hashing happen in a single pass, so the checked hash describes exactly
            // the bytes in the private copy that is later installed, whatever happens to the
            // original path afterwards. CreateNew fails if the target already exists.
            await using (var inputStream = new FileStream(file, FileMode.Open, FileAccess.Read,
                FileShare.Read, 81920, true))
            await using (var outputStream = new FileStream(privatePath, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 81920, true))
                actualSha = await Update.Sha256Sums.HashAsync(inputStream, outputStream, ct)
                    .ConfigureAwait(false);
            if (!Update.Sha256Sums.Matches(request.Sha256, actualSha))
                return HelperResponse.Fail(L.T("Paketin SHA-256 özeti tutmuyor; kurulmadı."));
            if (!OperatingSystem.IsWindows())
            {
                // Only after the hash matches is the directory set to rwxr-xr-x and the copy to
                // rw-r--r--, which lets processes other than the owner traverse the directory and
                // read the package.
                File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite
                    | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                    | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
                File.SetUnixFileMode(privatePath, UnixFileMode.UserRead | UnixFileMode.UserWrite
                    | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
            }

            // dpkg-deb --field prints the package's Package control field. A failed run, or output
            // that differs from UpdatePackageName after trimming, stops the install.
            CommandResult integrity = await runner.RunAsync(dpkgDeb,
                    ["--field", privatePath, "Package"], ct,
                    timeout: TimeSpan.FromSeconds(60))
                .ConfigureAwait(false);
            if (!integrity.Success || integrity.StdOut.Trim() != policy.UpdatePackageName)
                return HelperResponse.Fail(L.T("Bu dosya Vallevan paketi değil; kurulmadı."));

            // The remaining words of the chosen command come first, with the private copy's path
            // appended last.
            var arguments = new List<string>(installer.Command.Skip(1)) { privatePath };
            // Installs get at least 60 s and at most 7200 s. DEBIAN_FRONTEND=noninteractive keeps
            // debconf from prompting, since nothing can answer a prompt here.
            CommandResult install = await runner.RunAsync(installer.Executable, arguments, ct,
                    timeout: TimeSpan.FromSeconds(Math.Clamp(request.TimeoutSeconds, 60, 7200)),
                    environment: new Dictionary<string, string>
                    {
                        ["DEBIAN_FRONTEND"] = "noninteractive",
                    })
                .ConfigureAwait(false);
            return new HelperResponse
            {
                Ok = install.Success,
                Code = install.ExitCode,
                Out = install.StdOut,
                Err = install.TimedOut ? L.T("Paket kurulumu zaman aşımına uğradı.") : install.StdErr,
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // I/O errors during the copy, chmod or runs are turned into a failure response. The
            // temporary directory is still deleted by the finally block.
            return HelperResponse.Fail(L.T($"Paket okunamadı: {ex.Message}"));
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the response already chosen.
            try { Directory.Delete(temp, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// needrestart'ın listesine göre istenen servisleri her biri ayrı bir systemctl süreciyle
    /// yeniden başlatır. Geçersiz ya da korumalı birimler başlatılmaz, hata olarak raporlanır;
    /// tek birimin başarısızlığı kalanları durdurmaz.
    /// </summary>
    private static async Task<HelperResponse> RestartOutdatedServicesAsync(
        HelperRequest request, HelperPolicy policy, CommandRunner runner, CancellationToken ct)
    {
        // Code 126 marks a policy refusal here, as it does for the other operations.
        if (!policy.AllowServiceRestarts)
            return HelperResponse.Fail(L.T("Servis yeniden başlatma bu yardımcıda kapalı."),
                126);
        // Requested names that are invalid or protected are recorded as failures up front, so they
        // make Ok false even if every restart succeeds.
        var failed = request.Args.Where(u => !OutdatedServices.IsValidUnitName(u) ||
                                             OutdatedServices.IsProtected(u))
            .Select(u => L.T($"izin yok: {u}"))
            .ToList();
        string? needrestart = policy.FindTrusted("needrestart");
        string? systemctl = policy.FindTrusted("systemctl");
        if (needrestart is null || systemctl is null)
            return HelperResponse.Fail(L.T("needrestart ya da systemctl bulunamadı."));
        // needrestart's list is fetched first, and its parsed service list together with the
        // requested names decides which units are restarted.
        CommandResult listExecution = await runner.RunAsync(needrestart, OutdatedServices.ListArgs, ct,
            timeout: TimeSpan.FromMinutes(2)).ConfigureAwait(false);
        if (!listExecution.Success)
            return HelperResponse.Fail(L.T($"needrestart çalıştırılamadı: {listExecution.ErrorSummary}"));
        var done = new List<string>();
        foreach (string unit in OutdatedServices.Restartable(request.Args,
                     OutdatedServices.Parse(listExecution.StdOut).Services))
        {
            // Each unit gets its own systemctl call with a two-minute timeout. A failure is
            // recorded and the loop continues with the next unit.
            CommandResult r = await runner.RunAsync(systemctl,
                    ["restart", unit], ct,
                    timeout: TimeSpan.FromMinutes(2)).ConfigureAwait(false);
            if (r.Success) done.Add(unit);
            else failed.Add($"{unit}: {r.ErrorSummary}");
        }
        // Out lists the restarted units one per line, and Err lists refusals and failures one per
        // line.
        return new HelperResponse
        {
            Ok = failed.Count == 0,
            Code = failed.Count == 0 ? 0 : 1,
            Out = string.Join("\n", done),
            Err = string.Join("\n", failed),
        };
    }
}
