using System;

namespace Vallevan.Core.Settings;

/// <summary>
/// Current settings plus change notification. Observers of <see cref="Changed"/>
/// can apply settings live.
/// </summary>
public interface ISettingsProvider
{
    /// <summary>
    /// The settings in effect now; saving raises Changed.
    /// </summary>
    VallevanSettings Current { get; }

    void Save(VallevanSettings settings);

    event EventHandler Changed;
}
