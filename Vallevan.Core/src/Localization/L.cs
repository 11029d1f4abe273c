using System.Globalization;

namespace Vallevan.Core.Localization;

/// <summary>
/// Arayüzdeki her metnin tek geçiş noktası. Geliştirici metni Türkçe yazar; seçili dil İngilizce ise
/// <see cref="LocalizationCatalog.English"/>'te aranır, yoksa Türkçe kalır.
/// </summary>
public static class L
{
    static UiLanguage _language = UiLanguage.Turkish;
    /// <summary>
    /// These hold the process-wide language; a Use scope, where present, takes priority over them.
    /// </summary>
    static CultureInfo _culture = LanguageSelection.FormatCulture(UiLanguage.Turkish);

    /// <remarks>
    /// <see cref="Use"/> ile girilen bloğun dili; o akışa özeldir, başka akışların dilini etkilemez.
    /// </remarks>
    static readonly AsyncLocal<Scope?> Scoped = new();

    sealed record Scope(UiLanguage Language, CultureInfo Culture);

    /// <summary>Başlatılırken ve seçim değiştiğinde çağrılır.</summary>
    public static void SetLanguage(UiLanguage language, CultureInfo? formatCulture = null)
    {
        // Nothing synchronizes these two writes, so a reader on another thread may briefly see the
        // new language paired with the old culture.
        _language = language;
        _culture = formatCulture ?? LanguageSelection.FormatCulture(language);
    }

    /// <summary>
    /// Bu bloktaki çağrıların dilini belirler; blok bitince önceki dile geri döner.
    /// </summary>
    public static IDisposable Use(UiLanguage language, CultureInfo? formatCulture = null)
    {
        var previous = Scoped.Value;
        // AsyncLocal copies the value into async flows started afterwards, so awaited work inside
        // the block uses the scoped language too.
        Scoped.Value = new Scope(language, formatCulture ?? LanguageSelection.FormatCulture(language));
        return new Restore(previous);
    }

    sealed class Restore : IDisposable
    {
        Scope? _previous;
        public Restore(Scope? previous) => _previous = previous;
        /// <summary>
        /// Disposal restores the saved scope instead of clearing it, so nested Use blocks unwind
        /// correctly; blocks must be disposed in reverse order.
        /// </summary>
        public void Dispose() => Scoped.Value = _previous;
    }

    /// <summary>Şu an kullanılan dil: <see cref="Use"/> ile girilmiş bloğun içindeyse onun dili, değilse seçili dil.</summary>
    public static UiLanguage Language => Scoped.Value?.Language ?? _language;

    /// <summary>Şu an kullanılan dil İngilizce mi?</summary>
    public static bool IsEnglish => Language == UiLanguage.English;

    /// <summary>Tarih ve sayı biçimlendirmede kullanılan kültür. <see cref="Use"/> ile girilmiş bloğun içindeyse
    /// onun kültürü kullanılır.</summary>
    public static CultureInfo Culture => Scoped.Value?.Culture ?? _culture;

    /// <summary>
    /// Metni katalogda arar. İngilizce dilinde katalogda yoksa Türkçe metin olduğu gibi döner.
    /// </summary>
    public static string T(string turkish)
    {
        // Non-English text and empty strings skip the catalog lookup entirely, so loading only
        // begins on the first English request.
        if (!IsEnglish || string.IsNullOrEmpty(turkish))
            return turkish;
        return LocalizationCatalog.English.TryGet(turkish, out var t) ? t : turkish;
    }

    /// <summary>
    /// Ara değerli metnin karşılığı. İngilizce'de biçim katalogda aranır, argümanlar biçime yerleştirilir.
    /// </summary>
    public static string T(ref LocalizedFormat text) => Format(text.FormatString, text.Arguments);

    /// <summary>Metin ve İngilizcesi yan yana verildiğinde: dile göre biri döner (katalog aranmaz).</summary>
    public static string T(string turkish, string english) => IsEnglish ? english : turkish;

    /// <summary>
    /// Biçim dizesi ve argümanlarla kurulan metnin karşılığı. İngilizce'de çevrilmiş biçim
    /// <see cref="Plurals"/>'tan geçirilir.
    /// </summary>
    public static string F(string turkishFormat, params object[] args) => Format(turkishFormat, args);

    /// <summary>
    /// Çevrilmeyecek metinler için; metni olduğu gibi döndürür.
    /// </summary>
    public static string N(string turkish) => turkish;

    /// <summary>
    /// Bağlamla aranır: aynı Türkçe metin farklı yerlerde farklı karşılık taşıyabilir.
    /// Anahtar <c>bağlam</c> + <see cref="ContextSeparator"/> + metindir.
    /// </summary>
    public static string C(string context, string turkish)
    {
        if (!IsEnglish || string.IsNullOrEmpty(turkish))
            return turkish;
        return LocalizationCatalog.English.TryGet(context + ContextSeparator + turkish, out var t) ? t : turkish;
    }

    /// <summary>Bağlam ile metin arasındaki ayraç (<see cref="C"/>).</summary>
    public const string ContextSeparator = "::";

    /// <summary>Eylem adlarının arandığı bağlamlar.</summary>
    static readonly string[] ActionContexts = ["eylem", "program", "sürücü deposu", "sistem koruması"];

    /// <summary>
    /// Gösterilen metin, verilen Türkçe eylem adına ya da onun (bağlamlı) çevirisine mi karşılık geliyor?
    /// </summary>
    public static bool IsAction(string shown, string turkishLabel)
    {
        var trimmed = shown.Trim();
        // The Turkish label is matched in every language, so text typed in Turkish is recognized
        // even when the interface is English.
        if (string.Equals(trimmed, turkishLabel, StringComparison.OrdinalIgnoreCase)) return true;
        if (!IsEnglish) return false;
        if (string.Equals(trimmed, T(turkishLabel), StringComparison.OrdinalIgnoreCase)) return true;
        // A label can be translated differently in each context, so every known context is tried
        // in turn.
        foreach (var context in ActionContexts)
            if (string.Equals(trimmed, C(context, turkishLabel), StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Sayıyı geçerli kültüre göre biçimlendirir.</summary>
    public static string Number(double value, string format = "N0") => value.ToString(format, Culture);

    /// <summary>Sayıyı geçerli kültüre göre biçimlendirir.</summary>
    public static string Number(long value, string format = "N0") => value.ToString(format, Culture);

    /// <summary>Yüzde işaretini dile göre önce (Türkçe) ya da sonra (İngilizce) koyar.</summary>
    public static string Percent(string number) => IsEnglish ? number + "%" : "%" + number;

    static string Format(string turkishFormat, object[] args)
    {
        var culture = Culture;
        var format = turkishFormat;
        // The catalog key is the Turkish format string with numbered placeholders, so the
        // translation must use the same argument indexes.
        if (IsEnglish && LocalizationCatalog.English.TryGet(turkishFormat, out var translated))
            format = Plurals.Apply(translated, args, culture);

        try
        {
            // Plural selection runs before this call, so string.Format never sees "{0|a|b}" in a
            // well-formed translation.
            return string.Format(culture, format, args);
        }
        catch (FormatException)
        {
            // Çevrilmiş biçim bozuksa Türkçe biçime dönülür.
            return string.Format(culture, turkishFormat, args);
        }
    }
}

/// <summary>
/// Ara değerli metni biçim dizesi ve argüman dizisi olarak toplar; <see cref="L.T(ref LocalizedFormat)"/>
/// biçimi katalogda arayıp argümanları ona yerleştirir.
/// </summary>
[System.Runtime.CompilerServices.InterpolatedStringHandler]
public ref struct LocalizedFormat
{
    readonly System.Text.StringBuilder _format;
    readonly object[] _args;
    int _count;

    public LocalizedFormat(int literalLength, int formattedCount)
    {
        // Four characters are allowed per placeholder, enough for "{0}" and slightly more, to
        // limit buffer growth.
        _format = new System.Text.StringBuilder(literalLength + (formattedCount * 4));
        _args = formattedCount == 0 ? [] : new object[formattedCount];
        _count = 0;
    }

    public void AppendLiteral(string value)
    {
        // Sabit metindeki '{' ve '}' biçim dizesinde çiftlenerek kaçırılır.
        foreach (var ch in value)
        {
            // Each brace in a literal is written twice, so "{" reaches string.Format as the escape
            // "{{" and is not treated as a placeholder.
            if (ch is '{' or '}') _format.Append(ch);
            _format.Append(ch);
        }
    }

    public void AppendFormatted<T>(T value) => Add(value, 0, null);
    public void AppendFormatted<T>(T value, string? format) => Add(value, 0, format);
    public void AppendFormatted<T>(T value, int alignment) => Add(value, alignment, null);
    public void AppendFormatted<T>(T value, int alignment, string? format) => Add(value, alignment, format);

    void Add(object? value, int alignment, string? format)
    {
        // Placeholders are numbered in the order they were appended: "Liste {0} program içeriyor;
        // ilk {1} tanesi alındı."
        _format.Append('{').Append(_count);
        if (alignment != 0) _format.Append(',').Append(alignment.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (!string.IsNullOrEmpty(format)) _format.Append(':').Append(format);
        _format.Append('}');
        // The array is sized from formattedCount, so appending more values than that count throws.
        _args[_count++] = value!;
    }

    internal readonly string FormatString => _format.ToString();
    internal readonly object[] Arguments => _args;
}

/// <summary>
/// Çeviri metnindeki <c>{N|tekil|çoğul}</c> ayrımını uygular.
/// </summary>
/// <remarks>
/// <para>Örnek:</para>
/// <code>{0|file|files} not found</code>
/// <para>N numaralı argüman 1 ise tekil, değilse çoğul biçim seçilir.</para>
/// </remarks>
public static class Plurals
{
    /// <summary>
    /// Çevrilmiş metindeki <c>{0|file|files}</c> gibi ifadeleri, argümana göre tekil ya da çoğul metinle değiştirir.
    /// '|' içermeyen metin olduğu gibi döner.
    /// </summary>
    public static string Apply(string format, object[] args, System.Globalization.CultureInfo culture)
    {
        if (format.IndexOf('|') < 0) return format;

        var sb = new System.Text.StringBuilder(format.Length);
        for (var i = 0; i < format.Length; i++)
        {
            var c = format[i];
            // "{{" kaçış dizisidir; olduğu gibi kalır.
            if (c == '{' && i + 1 < format.Length && format[i + 1] == '{') { sb.Append("{{"); i++; continue; }
            if (c == '{')
            {
                var end = format.IndexOf('}', i + 1);
                // When there is no closing brace, IndexOf returns -1 and the character is copied
                // as it stands.
                if (end > i)
                {
                    var token = format.AsSpan(i + 1, end - i - 1);
                    var pipe = token.IndexOf('|');
                    // NumberStyles.None accepts digits only, so "{0}" and "{0:N0}" fall through
                    // untouched; pipe > 0 requires an index before the first '|'.
                    if (pipe > 0 && int.TryParse(token[..pipe], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var index))
                    {
                        var options = token[(pipe + 1)..].ToString().Split('|');
                        var one = options[0];
                        // A token with a single form, such as "{0|item}", uses that form for both
                        // singular and plural.
                        var many = options.Length > 1 ? options[1] : options[0];
                        // An index beyond the supplied arguments yields null, which IsOne treats
                        // as plural.
                        var value = index < args.Length ? args[index] : null;
                        // Seçilen metin biçim dizesine girer; içindeki ayraçlar kaçırılır.
                        sb.Append(Escape(IsOne(value, culture) ? one : many));
                        // The token is replaced by plain text, so the count itself is not printed
                        // unless the translation also contains "{0}".
                        i = end;
                        continue;
                    }
                }
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    static string Escape(string s) => s.Replace("{", "{{").Replace("}", "}}");

    /// <summary>
    /// 1.0 counts as singular while 1.5 does not; a string such as "1" is parsed with the current
    /// culture.
    /// </summary>
    static bool IsOne(object? value, System.Globalization.CultureInfo culture) => value switch
    {
        int n => n == 1,
        long n => n == 1,
        short n => n == 1,
        byte n => n == 1,
        uint n => n == 1,
        ulong n => n == 1,
        double n => n == 1,
        float n => n == 1,
        decimal n => n == 1,
        string s => long.TryParse(s, System.Globalization.NumberStyles.Integer, culture, out var n) && n == 1,
        _ => false,
    };
}
