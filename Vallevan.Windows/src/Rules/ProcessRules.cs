namespace Vallevan.Windows.Rules;

/// <summary>Süreç sınıfının koda gömülü koruma kuralları.</summary>
public static class ProcessRules
{
    // Her zaman korunan Windows çekirdek süreçleri.
    private static readonly HashSet<string> ProtectedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "System", "Idle", "Registry", "csrss", "wininit", "winlogon",
        "services", "lsass", "smss", "dwm", "fontdrvhost", "Memory Compression",
        "Secure System", "LsaIso",
        "svchost",
    };

    /// <summary>Sürecin sonlandırılmaya karşı korunup korunmadığını söyler.</summary>
    /// <param name="processName">Süreç adı; ".exe" uzantılı ya da uzantısız olabilir.</param>
    /// <param name="pid">Sürecin kimliği.</param>
    /// <param name="currentPid">Bu sürecin PID'i (Environment.ProcessId).</param>
    public static bool IsProtected(string processName, int pid, int currentPid)
    {
        // Pid 0 and 4 are protected whatever name is passed, as is this process itself.
        if (pid == currentPid || pid == 0 || pid == 4)
        {
            return true;
        }

        // An empty name with any other pid is not protected.
        if (string.IsNullOrEmpty(processName))
        {
            return false;
        }

        // Liste yalın adları saklar; çağıranın verdiği ad .exe uzantılı gelebilir.
        var core = processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? processName[..^4]
            : processName;
        return ProtectedNames.Contains(core);
    }

    /// <summary>
    /// İki CPU süresi okuması arasındaki farktan, çekirdek sayısına göre normalize edilmiş
    /// CPU kullanım yüzdesini hesaplar.
    /// </summary>
    /// <param name="before">Ölçüm başlangıcındaki süreç CPU süresi.</param>
    /// <param name="after">Ölçüm sonundaki süreç CPU süresi.</param>
    /// <param name="elapsed">İki okuma arasında geçen gerçek süre.</param>
    /// <param name="cores">Makinedeki lojik çekirdek sayısı.</param>
    /// <returns>0-100 arası normalize yüzde; <paramref name="elapsed"/> sıfır/negatif ya da çekirdek sayısı geçersizse 0.</returns>
    public static double CpuPercent(TimeSpan before, TimeSpan after, TimeSpan elapsed, int cores)
    {
        if (elapsed <= TimeSpan.Zero || cores <= 0)
        {
            return 0;
        }

        // A counter that did not rise, or went back between readings, gives 0 and not a negative
        // value.
        var usedMs = (after - before).TotalMilliseconds;
        if (usedMs <= 0)
        {
            return 0;
        }

        // Usage is spread over all cores: 500 ms of CPU in 1000 ms on 4 cores gives 100*500/4000 =
        // 12.5. The clamp caps values from timing skew at 100.
        return Math.Clamp(100.0 * usedMs / (elapsed.TotalMilliseconds * cores), 0, 100);
    }
}
