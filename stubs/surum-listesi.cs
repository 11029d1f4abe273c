// Stand-in for the update feed (Hosting's UpdateFactory, read by HttpUpdateService): serves on 127.0.0.1 the
// releases in a folder. At start it builds, from the package files there (vallevan_1.2.3_amd64.deb,
// vallevan-1.2.3-windows-x64-kurulum.exe; the version comes from the name), the feed at "/" (a JSON array of
// releases, asset addresses relative to it; a release's changes are the text of <version>.md there, if any) and
// SHA256SUMS over those files; each file is served as it is on disk when asked, so one changed after start no
// longer matches its sum.
// Run: dotnet run stubs/surum-listesi.cs -- <folder> <port>; point the programs at it with
// VALLEVAN_SURUM_LISTESI=http://127.0.0.1:<port>/
#:sdk Microsoft.NET.Sdk.Web
#:property PublishAot=false
using System.Security.Cryptography;
using System.Text.RegularExpressions;

var folder = Path.GetFullPath(args[0]);
var packages = Directory.GetFiles(folder).Select(f => (File: f, Match: Regex.Match(Path.GetFileName(f),
        @"^vallevan[_-](\d+\.\d+\.\d+)[_-](amd64\.deb|windows-x64-kurulum\.exe)$"))).Where(p => p.Match.Success).ToList();
var sums = string.Concat(packages.Select(p =>
    $"{Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(p.File)))}  {Path.GetFileName(p.File)}\n"));
var feed = packages.GroupBy(p => p.Match.Groups[1].Value).Select(g => new
{
    tag_name = "v" + g.Key, name = "Vallevan " + g.Key, draft = false, prerelease = false,
    body = File.Exists(Path.Combine(folder, g.Key + ".md")) ? File.ReadAllText(Path.Combine(folder, g.Key + ".md")) : null,
    published_at = g.Max(p => File.GetLastWriteTimeUtc(p.File)),
    assets = g.Select(p => new { name = Path.GetFileName(p.File), browser_download_url = Path.GetFileName(p.File),
            size = new FileInfo(p.File).Length })
        .Append(new { name = "SHA256SUMS", browser_download_url = "SHA256SUMS", size = (long)sums.Length }),
}).ToList();

var app = WebApplication.Create();
app.MapGet("/", () => Results.Json(feed));
app.MapGet("/SHA256SUMS", () => sums);
app.MapGet("/{name}", (string name) => packages.Any(p => Path.GetFileName(p.File) == name)
    ? Results.File(Path.Combine(folder, name), "application/octet-stream") : Results.NotFound());
app.Run($"http://127.0.0.1:{args[1]}");
