namespace Vallevan.Core.Privacy;

/// <summary>A cookie host with the number of cookies stored for it.</summary>
public sealed record CookieHostCount(string Host, int Count);

/// <summary>Cookies grouped by REGISTRABLE domain — "mail.foo.com" → foo.com.</summary>
public sealed record CookieSite(string Domain, int Count, IReadOnlyList<string> Browsers);
