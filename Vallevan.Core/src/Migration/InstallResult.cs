/*
 * Immutable record pairing a success flag with a message text.
 */
using Vallevan.Core.Localization;

namespace Vallevan.Core.Migration;

public sealed record InstallResult(bool Success, string Message);
