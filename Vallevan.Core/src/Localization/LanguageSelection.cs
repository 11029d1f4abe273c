using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Vallevan.Core.Localization;

/// <summary>
/// Turns the `dil` setting text into a concrete UI language.
/// </summary>
public static class LanguageSelection
{
    public const string System = "sistem";
    public const string TurkishCode = "tr";
    public const string EnglishCode = "en";
    public const string EnvironmentVariable = "VALLEVAN_DIL";
    public const string Flag = "--dil";

    public static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Lowercasing first lets "EN-us", "en_GB" and "TR" match the prefix and code checks below.
        string trimmed = value.Trim().ToLowerInvariant();
        if (trimmed == System || trimmed is "system" or "auto" or "otomatik")
        {
            return System;
        }

        // Region suffixes with either "-" or "_" count, so "tr_TR" from a POSIX-style locale still
        // maps to tr.
        if (trimmed is "türkçe" or "turkce" or "turkish" || trimmed == TurkishCode
            || trimmed.StartsWith("tr-", StringComparison.Ordinal) || trimmed.StartsWith("tr_", StringComparison.Ordinal))
        {
            return TurkishCode;
        }

        if (trimmed is "english" or "ingilizce" || trimmed == EnglishCode
            || trimmed.StartsWith("en-", StringComparison.Ordinal) || trimmed.StartsWith("en_", StringComparison.Ordinal))
        {
            return EnglishCode;
        }

        return null;
    }

    /// <summary>
    /// A Turkish system falls back to tr and every other system to en.
    /// </summary>
    public static UiLanguage FromSystem(CultureInfo systemUiCulture)
    {
        bool turkish = string.Equals(systemUiCulture.TwoLetterISOLanguageName, TurkishCode,
            StringComparison.OrdinalIgnoreCase);
        return turkish ? UiLanguage.Turkish : UiLanguage.English;
    }

    /// <summary>
    /// The flag wins over the environment variable, which wins over
    /// the setting, which falls back to the system language.
    /// </summary>
    public static UiLanguage Resolve(string? setting, CultureInfo systemUiCulture,
        string? environment = null, string? flag = null)
    {
        // A candidate that is null, blank or unrecognised is skipped, so a bad flag still lets the
        // environment variable or the setting decide.
        foreach (string? candidate in new[] { flag, environment, setting })
        {
            switch (Normalize(candidate))
            {
                case TurkishCode:
                    return UiLanguage.Turkish;
                case EnglishCode:
                    return UiLanguage.English;
                case System:
                    return FromSystem(systemUiCulture);
            }
        }

        return FromSystem(systemUiCulture);
    }

    /// <summary>
    /// The value of a --dil flag, and the arguments with the flag removed.
    /// Accepts both "--dil en" and "--dil=en".
    /// </summary>
    public static string[] ExtractFlag(string[] args, out string? value)
    {
        value = null;
        var rest = new List<string>(args.Length);
        for (int i = 0; i < args.Length; i++)
        {
            string argument = args[i];
            if (argument == Flag)
            {
                // A trailing "--dil" with nothing after it yields an empty value, which Normalize
                // turns into null, so the lookup falls through to the environment variable.
                value = i + 1 < args.Length ? args[++i] : "";
                continue;
            }

            if (argument.StartsWith(Flag + "=", StringComparison.Ordinal))
            {
                // For "--dil=en" the value starts after the flag and its "=", at index 6.
                value = argument[(Flag.Length + 1)..];
                continue;
            }

            rest.Add(argument);
        }

        return rest.ToArray();
    }

    /// <summary>
    /// Numbers and dates follow the interface language, not the OS: an
    /// English screen must not show Turkish decimal commas.
    /// </summary>
    public static CultureInfo FormatCulture(UiLanguage language, CultureInfo? systemCulture = null)
    {
        if (language == UiLanguage.Turkish)
        {
            return CultureInfo.GetCultureInfo("tr-TR");
        }

        // An English system culture such as en-GB keeps its own date and number format; neutral or
        // nameless cultures fall back to en-US.
        if (systemCulture is { IsNeutralCulture: false } system
            && string.Equals(system.TwoLetterISOLanguageName, EnglishCode,
                StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrEmpty(system.Name) == false)
        {
            return system;
        }

        return CultureInfo.GetCultureInfo("en-US");
    }

    private static CultureInfo? _systemUi;
    private static CultureInfo? _systemFormat;

    /// <summary>
    /// The culture the process started with, before anything switched it.
    /// </summary>
    public static CultureInfo SystemUiCulture => _systemUi ?? CultureInfo.CurrentUICulture;

    /// <summary>
    /// Resolves the language and pushes it into the localizer, the threads and
    /// the culture used for formatting numbers and dates.
    /// </summary>
    public static UiLanguage ApplyToProcess(string? setting, string? flag = null)
    {
        // The first call captures the starting cultures; later calls reuse them, because by then
        // CurrentCulture holds the format culture this method set.
        CultureInfo systemUi = _systemUi ?? (_systemUi = CultureInfo.CurrentUICulture);
        CultureInfo systemFormat = _systemFormat ?? (_systemFormat = CultureInfo.CurrentCulture);
        UiLanguage language = Resolve(setting, systemUi,
            Environment.GetEnvironmentVariable(EnvironmentVariable), flag);
        CultureInfo format = FormatCulture(language, systemFormat);

        L.SetLanguage(language, format);
        // The defaults cover threads started later; the two assignments below change only the
        // calling thread.
        CultureInfo.DefaultThreadCurrentCulture = format;
        // The UI culture is set to the format culture too, so an English screen on a Turkish
        // system reports English.
        CultureInfo.DefaultThreadCurrentUICulture = format;
        CultureInfo.CurrentCulture = format;
        CultureInfo.CurrentUICulture = format;
        return language;
    }

    /// <summary>
    /// The name shown for this setting value. The value itself stays
    /// "sistem"/"tr"/"en"; only the word for the system choice follows
    /// the active UI language.
    /// </summary>
    public static string DisplayName(string? settingValue) => Normalize(settingValue) switch
    {
        TurkishCode => "Türkçe",
        EnglishCode => "English",
        _ => L.T("Sistem"),
    };

    /// <summary>
    /// The setting values offered for the field.
    /// </summary>
    public static IReadOnlyList<string> SettingValues { get; } = [System, TurkishCode, EnglishCode];
}
