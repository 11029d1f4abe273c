/*
 * Declares the awaitable dialog operations: confirmations, messages, folder and file pickers, and
 * clipboard copy. The picker results are nullable strings, so a caller must handle getting no path
 * back.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace Vallevan.App.Services;
public interface IDialogService
{
    /// <summary>
    /// Callers can leave out okText and destructive, which default to null and false.
    /// </summary>
    Task<bool> ConfirmAsync(string title, string message, string? okText = null, bool destructive = false);
    Task ShowMessageAsync(string title, string message, bool isError = false);

    Task<string?> PickFolderAsync(string title);
    Task<string?> PickSaveFileAsync(string title, string suggestedFileName, string fileTypeName, string extension);
    Task<string?> PickOpenFileAsync(string title, string fileTypeName, string extension);

    Task<bool> CopyTextAsync(string text);
}
