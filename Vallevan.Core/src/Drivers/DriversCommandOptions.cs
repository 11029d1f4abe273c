/*
 * Holds the four flags that DriversCommandLine.Parse reads from the command's arguments.
 */
namespace Vallevan.Core.Drivers;

public sealed record DriversCommandOptions(bool Update, bool All, bool Json, bool Yes);
