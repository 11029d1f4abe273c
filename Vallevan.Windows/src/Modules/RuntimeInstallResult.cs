using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Text.Json;
using Vallevan.Core;
using Vallevan.Windows.Rules;

namespace Vallevan.Windows.Modules;

/// <summary>Outcome of a single <see cref="RuntimeInstallModule"/> attempt.</summary>
public sealed record RuntimeInstallResult(bool Success, string Message, RuntimeComponent Component);
