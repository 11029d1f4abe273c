/*
 * Two interface languages; Turkish is value 0, so it is the default.
 */
using System.Resources;

namespace Vallevan.Core.Localization;

public enum UiLanguage
{
    Turkish,
    English,
}
