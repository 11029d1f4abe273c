using System.Collections.Generic;

namespace Vallevan.Core.Privacy;

/// <summary>
/// Each kind has its own database layout.
/// </summary>
public enum CookieDbKind { Chromium, Firefox }

/// <summary>Finds the local cookie databases.</summary>
public interface ICookieSource
{
    /// <summary>
    /// Returns the databases found on this machine; the list may be empty.
    /// </summary>
    IReadOnlyList<CookieDatabase> FindCookieDatabases();
}
