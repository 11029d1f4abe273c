namespace Vallevan.Core.GameMode;

/// <summary>In-process notice that game mode went on (true) or off (false), for pages and the tray.</summary>
public static class GameModeSignal
{
    public static event EventHandler<bool>? Changed;

    public static void Publish(bool on) => Changed?.Invoke(null, on);
}
