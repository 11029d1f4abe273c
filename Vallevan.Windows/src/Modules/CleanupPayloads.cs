/*
 * Declares immutable records that carry data for cleanup items: file lists, recycle bin totals, a
 * folder path, registry value references, a cookie database and a launch target.
 */
using Vallevan.Core.Privacy;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Modules;

internal sealed record FileGroupPayload(IReadOnlyList<string> Files, IReadOnlyList<string> DirectoriesForEmptyCleanup, string LockingProcess);
/// <summary>
/// Bytes and Items are plain longs with no checks, so zero or negative values pass through
/// unchanged.
/// </summary>
internal sealed record RecycleBinPayload(long Bytes, long Items);
internal sealed record InfoOnlyFolderPayload(string Directory);
internal sealed record RegistryValuesPayload(IReadOnlyList<RegistryValueRef> Values);
internal sealed record CookieExceptPayload(string Database, CookieDbKind Kind, string BrowserKey, string LockingProcess);
internal sealed record ToolLauncherPayload(string Target);
