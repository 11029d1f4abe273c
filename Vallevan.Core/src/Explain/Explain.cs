using System.Text;
using Vallevan.Core.Modules;

namespace Vallevan.Core.Explain;

/// <summary>
/// 'Bu ne? / Neden önemli? / Vallevan ne yapar?' üçlüsü — tek bir öğenin açıklaması.
/// </summary>
public sealed record Explanation
{
    public Explanation(string What, string Why, string Action, string? Key)
    {
        this.What = What;
        this.Why = Why;
        this.Action = Action;
        this.Key = Key;
    }

    /// <summary>--daha görünümü için: düz metin olarak üç etiketli bir blok.</summary>
    public static string WhatTitle => Localization.L.T("Bu ne?");

    public static string WhyTitle => Localization.L.T("Neden önemli (ya da değil)?");

    public static string ActionTitle => Localization.L.T("Vallevan ne yapar / siz ne yapabilirsiniz?");

    public string What { get; init; }

    public string Why { get; init; }

    public string Action { get; init; }

    /// <summary>
    /// Eşleşen açıklama anahtarı — <see cref="IsGeneric"/> <c>true</c> iken <c>null</c> olur.
    /// </summary>
    public string? Key { get; init; }

    /// <summary>
    /// <c>true</c> → bu bir genel "rehber" notudur, belirli bir anahtara bağlı değil.
    /// </summary>
    public bool IsGeneric => Key is null;

    /// <summary>
    /// Düz metin olarak üç etiketli bir blok.
    /// </summary>
    public string ToText(string indent = "  ")
    {
        // Lines end with '\n', not Environment.NewLine, so the output is the same on every
        // platform.
        var sb = new StringBuilder();
        Append(sb, WhatTitle, What, indent);
        Append(sb, WhyTitle, Why, indent);
        Append(sb, ActionTitle, Action, indent);
        return sb.ToString();
    }

    private static void Append(StringBuilder sb, string title, string text, string indent)
    {
        sb.Append(title).Append('\n');
        sb.Append(indent).Append(text).Append('\n');
    }
}

/// <summary>
/// Bir modülün kimliği, adı, açıklaması ve (destekliyorsa) düzeltme fiili.
/// </summary>
public sealed record ExplainModule
{
    public ExplainModule(string Id, string Name, string Description, string? FixVerb = null)
    {
        this.Id = Id;
        this.Name = Name;
        this.Description = Description;
        this.FixVerb = FixVerb;
    }

    public string Id { get; init; }

    public string Name { get; init; }

    public string Description { get; init; }

    public string? FixVerb { get; init; }

    /// <summary>
    /// Bir modülden açıklama bilgisini oluşturur; düzeltme desteklenmiyorsa
    /// <see cref="FixVerb"/> <c>null</c> kalır.
    /// </summary>
    public static ExplainModule From(ICareModule module) =>
        new(
            module.Id,
            module.Name,
            module.Description,
            module.SupportsFix ? module.FixVerb : null);
}

/// <summary>
/// Bir veya birden çok anahtara bağlı tek bir açıklama girdisi.
/// </summary>
public sealed record ExplanationEntry
{
    public ExplanationEntry(
        IReadOnlyList<string> Keys,
        string What,
        string Why,
        string Action)
    {
        this.Keys = Keys;
        this.What = What;
        this.Why = Why;
        this.Action = Action;
    }

    /// <summary>
    /// Bu girdinin eşleştiği anahtarlar (ör. <c>["maintenance:orphan.packages"]</c>).
    /// </summary>
    public IReadOnlyList<string> Keys { get; init; }

    public string What { get; init; }

    public string Why { get; init; }

    public string Action { get; init; }
}

/// <summary>
/// '--daha &lt;anahtar&gt;' seçicisi: <c>modül:*</c> (modülün tümü), <c>modül:@grup</c> (grup),
/// <c>modül:önek*</c> (önek), <c>modül:*sonek</c> (sonek) veya <c>modül:id</c> (tam eşleşme).
/// </summary>
public readonly struct ExplainKey
{
    public ExplainKey(
        string ModuleId,
        ExplainSelectorKind Kind,
        string Value,
        string Raw)
    {
        this.ModuleId = ModuleId;
        this.Kind = Kind;
        this.Value = Value;
        this.Raw = Raw;
    }

    /// <summary>
    /// Ayrıştırma — biçim <c>modül:seçici</c>; ilk iki nokta üst üste ayırıcı olarak kabul edilir.
    /// </summary>
    public static ExplainKey Parse(string raw)
    {
        var sep = raw.IndexOf(':');
        // A colon at index 0 leaves an empty module and a trailing colon leaves an empty selector,
        // so both are rejected. A missing colon gives -1 and fails the same test.
        if (sep <= 0 || sep == raw.Length - 1)
        {
            throw new FormatException("Açıklama anahtarı 'modül:seçici' biçiminde olmalı: " + raw);
        }

        var module = raw[..sep];
        // Only the first colon splits, so "m:a:b" yields module "m" and selector "a:b", which then
        // parses as an exact id.
        var selector = raw[(sep + 1) ..];
        if (selector == "*")
        {
            return new ExplainKey(module, ExplainSelectorKind.Module, "", raw);
        }

        // A bare "@" has no group name and falls through; with no '*' it becomes an exact match on
        // "@".
        if (selector.StartsWith('@') && selector.Length > 1)
        {
            return new ExplainKey(module, ExplainSelectorKind.Group, selector[1..], raw);
        }

        // A single '*' alone was already taken as the module selector above, so here one star must
        // sit beside at least one other character.
        var starCount = selector.Count(c => c == '*');
        // "abc*" gives prefix "abc"; the Length check keeps a lone "*" out, though it never
        // reaches here.
        if (starCount == 1 && selector.EndsWith('*') && selector.Length > 1)
        {
            return new ExplainKey(
                module,
                ExplainSelectorKind.Prefix,
                selector[..^1],
                raw);
        }

        // "*abc" gives suffix "abc". A selector like "a*b" has one star but matches neither end
        // and falls to the throw below.
        if (starCount == 1 && selector.StartsWith('*') && selector.Length > 1)
        {
            return new ExplainKey(module, ExplainSelectorKind.Suffix, selector[1..], raw);
        }

        // Two or more stars, e.g. "*a*", are never a prefix or suffix and are rejected rather than
        // read as an exact id.
        if (starCount > 0)
        {
            throw new FormatException("'*' yalnızca seçicinin başında ya da sonunda olabilir: " + raw);
        }

        // Any selector without '*' is taken verbatim; case is ignored later in Matches.
        return new ExplainKey(module, ExplainSelectorKind.Exact, selector, raw);
    }

    public string ModuleId { get; init; }

    public ExplainSelectorKind Kind { get; init; }

    public string Value { get; init; }

    public string Raw { get; init; }

    /// <summary>
    /// Verilen anahtar bu bulguya uyuyor mu? Modül seçicisi her bulguya uyar.
    /// </summary>
    public bool Matches(Finding finding) => Kind switch
    {
        ExplainSelectorKind.Exact => string.Equals(
            finding.Id,
            Value,
            StringComparison.OrdinalIgnoreCase),
        ExplainSelectorKind.Prefix => finding.Id.StartsWith(
            Value,
            StringComparison.OrdinalIgnoreCase),
        ExplainSelectorKind.Suffix =>
        finding.Id.EndsWith(Value, StringComparison.OrdinalIgnoreCase),
        ExplainSelectorKind.Group => string.Equals(
            finding.Group,
            Value,
            StringComparison.OrdinalIgnoreCase)
                || (Localization.L.IsEnglish
                && string.Equals(
                    finding.Group,
                    Localization.L.T(Value),
                    StringComparison.OrdinalIgnoreCase)),
        _ => true,
    };
}
