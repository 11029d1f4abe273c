/*
 * Shows confirmation and message dialogs, opens folder and file pickers, and writes clipboard
 * text, all attached to the window the owner delegate returns. Each public method wraps its work
 * in OnUiThread. That helper runs the work directly when the caller is already on the UI thread.
 * Otherwise it posts the work to the UI thread and passes the result back through a
 * TaskCompletionSource. Picker results become local paths, so a cancelled picker gives null.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Vallevan.Core.Localization;
using Vallevan.App.Views;

namespace Vallevan.App.Services;

/// <summary>
/// Avalonia implementation of <see cref="IDialogService"/>. Every operation runs on
/// Avalonia's UI thread (<see cref = "Dispatcher.UIThread"/>); without an owner
/// <see cref = "Window"/> nothing is shown and null / false is returned.
/// </summary>
public sealed class DialogService : IDialogService
{
    /// <summary>
    /// Called again by every operation instead of being captured once, so a null at call time makes
    /// only that one call give up.
    /// </summary>
    private readonly Func<Window?> _owner;

    public DialogService(Func<Window?> owner)
    {
        _owner = owner;
    }

    public Task<bool> ConfirmAsync(string title, string message, string? okText = null, bool destructive = false)
    {
        return OnUiThread(async () =>
        {
            var owner = _owner();
            if (owner == null)
            {
                return false;
            }

            // Without okText, the confirm button falls back to the localized text from L.T.
            var dialog = new ConfirmDialog(title, message, okText ?? L.T("Tamam"), destructive);
            return await dialog.ShowDialog<bool>(owner);
        });
    }

    public Task ShowMessageAsync(string title, string message, bool isError = false)
    {
        return OnUiThread(async () =>
        {
            var owner = _owner();
            if (owner == null)
            {
                // This bool only satisfies the generic OnUiThread signature; callers get a plain
                // Task and never see it.
                return false;
            }

            var dialog = new MessageDialog(title, message, isError);
            await dialog.ShowDialog(owner);
            return true;
        });
    }

    public Task<string?> PickFolderAsync(string title)
    {
        return OnUiThread(async () =>
        {
            var owner = _owner();
            if (owner == null)
            {
                return null;
            }

            var provider = owner.StorageProvider;
            var options = new FolderPickerOpenOptions
            {
                Title = title,
                AllowMultiple = false,
            };
            var results = await provider.OpenFolderPickerAsync(options);
            // An empty result list means the picker was cancelled; a folder without a local
            // file-system path also yields null through TryGetLocalPath.
            return results.Count == 0 ? null : results[0].TryGetLocalPath();
        });
    }

    public Task<string?> PickSaveFileAsync(string title, string suggestedFileName, string fileTypeName, string extension)
    {
        return OnUiThread(async () =>
        {
            var owner = _owner();
            if (owner == null)
            {
                return null;
            }

            // Trimming a leading dot lets callers pass either ".zip" or "zip"; both give
            // DefaultExtension "zip" and the pattern "*.zip".
            var ext = extension.TrimStart('.');
            var provider = owner.StorageProvider;
            var options = new FilePickerSaveOptions
            {
                Title = title,
                SuggestedFileName = suggestedFileName,
                DefaultExtension = ext,
                ShowOverwritePrompt = true,
                FileTypeChoices = new[]
                {
                    new FilePickerFileType(fileTypeName)
                    {
                        Patterns = new[] { "*." + ext },
                    },
                },
            };
            var result = await provider.SaveFilePickerAsync(options);
            // A cancelled save dialog returns a null file, which passes through as a null path.
            return result?.TryGetLocalPath();
        });
    }

    public Task<string?> PickOpenFileAsync(string title, string fileTypeName, string extension)
    {
        return OnUiThread(async () =>
        {
            var owner = _owner();
            if (owner == null)
            {
                return null;
            }

            var ext = extension.TrimStart('.');
            var provider = owner.StorageProvider;
            var options = new FilePickerOpenOptions
            {
                Title = title,
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType(fileTypeName)
                    {
                        // The typed filter is listed first, and FilePickerFileTypes.All after it
                        // lets the user pick any file instead.
                        Patterns = new[] { "*." + ext },
                    },
                    FilePickerFileTypes.All,
                },
            };
            var results = await provider.OpenFilePickerAsync(options);
            return results.Count == 0 ? null : results[0].TryGetLocalPath();
        });
    }

    public Task<bool> CopyTextAsync(string text)
    {
        return OnUiThread(async () =>
        {
            var owner = _owner();
            // A missing owner and a window without a clipboard both end in the same false result.
            IClipboard? clipboard = owner?.Clipboard;
            if (clipboard == null)
            {
                return false;
            }

            await clipboard.SetTextAsync(text);
            return true;
        });
    }

    private static Task<T> OnUiThread<T>(Func<Task<T>> work)
    {
        // If we're already on the UI thread just run
        if (Dispatcher.UIThread.CheckAccess())
        {
            // Running inline returns the work's own task, so its exceptions reach the awaiting
            // caller directly.
            return work();
        }

        var tcs = new TaskCompletionSource<T>();
        // The dispatcher sees the posted async lambda as async void, so every outcome, exceptions
        // included, is routed into tcs. Otherwise a failure would escape to the dispatcher instead
        // of the caller.
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                tcs.SetResult(await work());
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });
        // Callers off the UI thread await this task, which completes once the posted work finishes
        // there.
        return tcs.Task;
    }
}
