namespace Vallevan.App.Localization;

/// <summary><c>"…".T()</c>: the string in the active UI language (same as <c>L.T</c>), for views built in code.</summary>
public static class StringExtensions
{
    public static string T(this string turkish) => Vallevan.Core.Localization.L.T(turkish);
}
