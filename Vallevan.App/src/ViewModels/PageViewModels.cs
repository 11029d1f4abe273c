/*
 * Module page states and per-row statuses. In each enum the first member, Empty or Pending, is the
 * default value.
 */
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Vallevan.App.Services;
using Vallevan.Core.Modules;

namespace Vallevan.App.ViewModels;

public enum ModuleState { Empty, Scanning, Results, Fixing }

public enum RowStatus { Pending, Scanning, Done, Failed }
