/*
 * Forwards window activation and dropped file paths to the MainViewModel and disposes that view
 * model when the window closes. Files come either from Avalonia drag-and-drop or, for an elevated
 * Windows process, from a window-procedure hook that reads native drop messages. The hook exists
 * only after EnableElevatedFileDrop runs while a native handle is available.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Vallevan.App.Resources;
using Vallevan.App.ViewModels;
using Vallevan.Windows;
using Vallevan.Windows.Interop;

namespace Vallevan.App.Views;

public partial class MainWindow : Window
{
    private const uint WmDropFiles = 0x0233;

    public MainWindow()
    {
        InitializeComponent();
        Activated += (_, _) => SetActive(true);
        Deactivated += (_, _) => SetActive(false);
        Opened += (_, _) => SetActive(true);
        Closed += (_, _) =>
        {
            if (DataContext is MainViewModel vm)
                vm.Dispose();
        };
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DropEvent, OnDrop);
    }

    private void OnLicenseClick(object sender, RoutedEventArgs e) => App.OpenLicense?.Invoke();

    private void SetActive(bool active)
    {
        if (DataContext is MainViewModel vm) vm.IsWindowActive = active;
    }

    private static void OnDragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = e.DataTransfer.Contains(DataFormat.File)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        var files = e.DataTransfer.TryGetFiles();
        // Items without a local path are skipped, and a null file list becomes an empty list, so
        // the view model is still called even when no usable path remains.
        var paths = files?.Select(f => f.TryGetLocalPath()).Where(p => p is not null).Select(p => p!).ToList() ?? [];
        if (DataContext is MainViewModel vm) vm.HandleDroppedPaths(paths);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public void EnableElevatedFileDrop()
    {
        // Each check returns silently, so the hook is added only when the process is elevated, a
        // handle exists and Enable succeeds.
        if (!WindowsSystemInfoProvider.IsElevated()) return;

        IntPtr hwnd = TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        if (hwnd == IntPtr.Zero) return;

        if (!ElevatedFileDrop.Enable(hwnd)) return;
        Win32Properties.AddWndProcHookCallback(this, HandleWndProc);
    }

    private IntPtr HandleWndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Other messages return zero without setting handled, leaving them to normal processing.
        if (msg != WmDropFiles) return IntPtr.Zero;

        IReadOnlyList<string> paths = ElevatedFileDrop.ReadAndFinish(wParam);
        handled = true;

        // Paths are read synchronously inside the message, then handed to the view model on the UI
        // thread.
        Dispatcher.UIThread.Post(() =>
        {
            if (DataContext is MainViewModel vm)
                vm.HandleDroppedPaths(paths);
        });
        return IntPtr.Zero;
    }
}
