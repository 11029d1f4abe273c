/*
 * Four install monitor steps; Ready, the first member, is the default value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.App.Services;

namespace Vallevan.App.ViewModels;

public enum InstallMonitorStep { Ready, Working, Done, Failed }
