/*
 * One value for BuildSetScript; an empty Name writes the default.
 */
using Vallevan.Core.Platform;

namespace Vallevan.Windows.Platform;

public sealed record RegistryAssignment(RegistryRoot Root, string Key, string Name, object Value, RegistryValueType Type);
