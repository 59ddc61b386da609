using Godot;

/// <summary>
/// Verbose logging that is off unless switched on (Global's F10 / toggle_debug_logs action).
/// </summary>
public static class DebugLog
{
    public static bool Enabled { get; private set; }

    public static void SetEnabled(bool enabled) => Enabled = enabled;

    public static void Print(string message)
    {
        if (Enabled) GD.Print(message);
    }
}
