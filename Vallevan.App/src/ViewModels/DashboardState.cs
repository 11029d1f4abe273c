/*
 * Four dashboard states; Idle, the first member, is the default value.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Vallevan.App.ViewModels;

public enum DashboardState { Idle, Scanning, Scanned, Fixing }
