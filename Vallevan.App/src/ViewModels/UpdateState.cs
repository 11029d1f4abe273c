/*
 * Nine update states, running from Checking through restart to Failed; Idle is the default value.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Vallevan.App.Services;

namespace Vallevan.App.ViewModels;

public enum UpdateState { Idle, Checking, Available, Downloading, Verifying, Installing, Restarting, InstalledNeedsRestart, Failed }
