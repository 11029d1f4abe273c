using System.Text.Json;
using Vallevan.Core.Explain;
using Vallevan.Core.Journal;
using Vallevan.Core.Licensing;
using Vallevan.Core.Modules;
using Vallevan.Core.Platform;
using Xunit;

namespace Vallevan.Tests.Core;

public class CoreRulesTests
{
    [Fact]
    public void ExplanationCatalog_ExactKeyBeatsModuleWildcard()
    {
        var hit = ExplanationCatalog.Find("repair", new Finding { Id = "flush-dns", ModuleId = "repair", Title = "t" });
        Assert.Equal("repair:flush-dns", hit!.Value.Key.Raw);
        var other = ExplanationCatalog.Find("repair", new Finding { Id = "başka", ModuleId = "repair", Title = "t" });
        Assert.Equal("repair:*", other!.Value.Key.Raw);
    }

    [Fact]
    public void LicenseGate_RefusesWithoutLicence_AndWithForgedToken()
    {
        var dir = Directory.CreateTempSubdirectory("vallevan-lic-").FullName;
        try
        {
            var paths = new AppPaths(dir, Path.Combine(dir, "config"));
            var none = LicenseGate.CheckOffline(paths);
            Assert.False(none.IsAllowed);
            Assert.Equal(LockReason.NeedsInternet, none.Reason);

            static string B64(string s) =>
                Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var far = DateTimeOffset.UtcNow.AddYears(1).ToUnixTimeMilliseconds();
            var forged = $"{B64("{\"alg\":\"ES256\"}")}.{B64($"{{\"s\":\"abone\",\"ae\":{far},\"exp\":{far}}}")}.{B64(new string('x', 64))}";
            File.WriteAllText(Path.Combine(paths.ConfigDir, "lisans.json"), JsonSerializer.Serialize(new { Token = forged }));
            Assert.False(LicenseGate.CheckOffline(paths).IsAllowed);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void LicenseEvaluate_LapsedSubscription_GraceThenEnded()
    {
        var now = DateTimeOffset.UtcNow;
        var ms = now.ToUnixTimeMilliseconds();
        LicensePayload Sub(long end) => new() { Status = "abone", IssuedAt = ms - 86_400_000L * 30, Expires = ms - 1000, SubscriptionEnd = end };
        Assert.Equal(LockReason.NeedsInternet, LicenseManager.Evaluate(Sub(ms - 3_600_000), now, 0).Reason);
        Assert.Equal(LockReason.SubscriptionEnded, LicenseManager.Evaluate(Sub(ms - 86_400_000L * 10), now, 0).Reason);
        Assert.Equal(LockReason.ClockSetBack, LicenseManager.Evaluate(Sub(ms), now, ms + 86_400_000L).Reason);
    }

    [Fact]
    public void JournalParse_SkipsTornLines_AndFoldsMarkerWrittenBeforeItsEntry()
    {
        var entry = ChangeJournal.Serialize(new JournalEntry
            { Id = "abc123", At = DateTimeOffset.UtcNow, ModuleId = "junk", Title = "t", Reversible = true });
        var all = ChangeJournal.Parse(["{\"undone\":\"abc123\",\"at\":\"2026-01-01T00:00:00Z\"}", entry, entry[..^5], "çöp"]);
        var e = Assert.Single(all);
        Assert.True(e.IsUndone);
        Assert.False(e.CanUndo);
    }
}
