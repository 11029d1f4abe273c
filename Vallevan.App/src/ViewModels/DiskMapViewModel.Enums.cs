/*
 * Disk map view states, and the three kinds a map entry can be.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Vallevan.App.ViewModels;

public enum DiskMapState { Empty, Scanning, Results }

public enum DiskMapEntryKind { Folder, File, OtherFiles }
