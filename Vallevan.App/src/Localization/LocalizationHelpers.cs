namespace Vallevan.App.Localization;

/// <summary>Text lookups for views built in code: the Turkish source text in the active UI language (as <c>L.T</c>).</summary>
public static class LocalizationHelpers
{
    public static string Resolve(string turkish) => Vallevan.Core.Localization.L.T(turkish);
}
