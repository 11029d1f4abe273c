/*
 * Holds one Windows service as an immutable value: its names, state, start mode, delayed-start and
 * protected flags, description and image path.
 */
using Vallevan.Core;
using Vallevan.Windows.Modules;
using Vallevan.Windows.Rules;
using Microsoft.Win32;
using System.ServiceProcess;

namespace Vallevan.Windows.Modules
{
    /// <summary>
    /// As a positional record, two entries compare equal when every field matches.
    /// </summary>
    public sealed record ServiceEntry(string Name,
    string DisplayName,
    ServiceState State,
    ServiceStart Start,
    bool DelayedStart,
    bool Protected,
    string Description,
    string ImagePath);
}
