using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Vallevan.Core.Localization;
using Xunit;

namespace Vallevan.Tests.Core;

/// <summary>
/// The English catalogs shipped in Vallevan's assemblies. A text whose placeholders differ from its key's
/// silently falls back to Turkish (L.F catches the FormatException), so each one is checked.
/// </summary>
public sealed class EnglishCatalogTests
{
    private static readonly Regex Placeholder = new(@"\{\{|\}\}|\{\d+(,-?\d+)?(:[^{}]*)?\}");
    private static readonly Regex PluralToken = new(@"\{\d+\|[^{}]*\}");

    private static string[] Holes(string format) =>
        Placeholder.Matches(format).Select(m => m.Value).Where(v => v is not ("{{" or "}}")).Order().ToArray();

    [Fact]
    public void Each_catalog_text_keeps_the_placeholders_of_its_key()
    {
        var assemblies = new[] { "Vallevan.Core", "Vallevan.Linux", "Vallevan.Windows", "Vallevan.Hosting", "vallevan-cli", "vallevan" };
        foreach (var name in assemblies)
        {
            var resources = LocalizationCatalog.ReadResources(Assembly.Load(name));
            var entries = Assert.Single(resources).Entries;
            Assert.NotEmpty(entries);
            foreach (var (key, english) in entries)
            {
                var holes = Holes(key);
                if (holes.Length == 0)
                {
                    Assert.False(PluralToken.IsMatch(english), $"{name}: plural form in a plain text: {key}");
                    continue;
                }
                Assert.True(holes.SequenceEqual(Holes(PluralToken.Replace(english, ""))), $"{name}: {key} → {english}");
                var args = Enumerable.Range(1, 10).Cast<object>().ToArray();
                var ex = Record.Exception(() => string.Format(CultureInfo.InvariantCulture,
                    Plurals.Apply(english, args, CultureInfo.InvariantCulture), args));
                Assert.True(ex is null, $"{name}: {english}");
            }
        }
    }
}
