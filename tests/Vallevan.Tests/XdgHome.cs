namespace Vallevan.Tests;

/// <summary>
/// Points XDG_CONFIG_HOME, XDG_CACHE_HOME and XDG_DATA_HOME into a throwaway home, since the Linux
/// code reads them before HOME; Dispose puts the old values back.
/// </summary>
internal sealed class XdgHome : IDisposable
{
    private readonly Dictionary<string, string?> _old = [];

    public XdgHome(string home)
    {
        foreach (var (name, sub) in new[] { ("XDG_CONFIG_HOME", ".config"), ("XDG_CACHE_HOME", ".cache"), ("XDG_DATA_HOME", ".local/share") })
        {
            _old[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, Path.Combine(home, sub));
        }
    }

    public void Dispose()
    {
        foreach (var (name, value) in _old) Environment.SetEnvironmentVariable(name, value);
    }
}
