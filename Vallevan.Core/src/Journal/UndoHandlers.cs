/*
 * String keys naming two undo handlers: trash and acknowledgement.
 */
namespace Vallevan.Core.Journal;

public static class UndoHandlers
{
    public const string Trash = "trash";

    public const string Acknowledgement = "acknowledgement";
}
