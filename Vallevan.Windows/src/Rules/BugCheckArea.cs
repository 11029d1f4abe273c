/*
 * Areas a bug check is put in; Unknown is zero.
 */
namespace Vallevan.Windows.Rules;

public enum BugCheckArea
{
    Unknown,
    Driver,
    Memory,
    Storage,
    Graphics,
    Hardware,
    Power,
    System,
    Manual,
    Usb,
}
