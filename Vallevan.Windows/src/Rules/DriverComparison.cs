namespace Vallevan.Windows.Rules;

public enum DriverComparison
{
    /// <summary>
    /// Compares the offered driver with the one installed.
    /// </summary>
    Newer,
    Same,
    Older,
    NewInstall,
    
    // The installed one is a specific model and the offering is the family
    // covering it.
    Extension,
    Unknown,
}
