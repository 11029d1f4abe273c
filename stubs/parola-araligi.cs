// Stand-in for the k-anonymity password range service (PwnedPasswordRules.RangeUrl, asked by
// PasswordLeakChecker): answers GET /range/<5 hex> on 127.0.0.1 from a file of passwords, one a line (a
// password listed n times counts n). Each is hashed here (SHA-1, upper hex); the reply lists "SUFFIX:COUNT"
// for the hashes with that prefix and, when the request carries "Add-Padding: true", random "SUFFIX:0"
// lines up to 800-1000 in all, as the real service pads.
// Run: dotnet run stubs/parola-araligi.cs -- <password file> <port>; point the programs at it with
// VALLEVAN_PAROLA_ARALIGI=http://127.0.0.1:<port>/range/
#:sdk Microsoft.NET.Sdk.Web
#:property PublishAot=false
using System.Security.Cryptography;
using System.Text;

var counts = File.ReadAllLines(args[0]).Where(p => p.Length > 0)
    .GroupBy(p => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(p))))
    .ToDictionary(g => g.Key, g => g.Count());

var app = WebApplication.Create();
app.MapGet("/range/{prefix:regex(^[0-9A-Fa-f]{{5}}$)}", (string prefix, HttpRequest request) =>
{
    prefix = prefix.ToUpperInvariant();
    var lines = counts.Where(c => c.Key.StartsWith(prefix)).Select(c => $"{c.Key[5..]}:{c.Value}").ToList();
    if (request.Headers["Add-Padding"] == "true")
        for (int n = Random.Shared.Next(800, 1001); lines.Count < n;)
            lines.Add($"{Convert.ToHexString(RandomNumberGenerator.GetBytes(18))[..35]}:0");
    return string.Join("\r\n", lines.Order());
});
app.Run($"http://127.0.0.1:{args[1]}");
