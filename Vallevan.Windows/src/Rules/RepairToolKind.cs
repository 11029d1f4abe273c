namespace Vallevan.Windows.Rules;

// What a repair is made of underneath.
public enum RepairToolKind
{
    /// <summary>
    /// Steps is the default, so a repair is taken as a list of steps unless marked otherwise.
    /// </summary>
    Steps,

    // Another program on the machine, handed what it needs and left to do
    // its own job.
    Launcher,

    // The operating system's own check of its files.
    SystemFiles,
}
