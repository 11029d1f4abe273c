/*
 * Numbers five selector kinds 1 to 5, so 0 has no name.
 */
using Vallevan.Core.Modules;
using Vallevan.Core.Util;

namespace Vallevan.Core.Explain;

public enum ExplainSelectorKind
{
    Module = 1,
    Group = 2,
    Suffix = 3,
    Prefix = 4,
    Exact = 5,
}
