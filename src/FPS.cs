/*
 * Shows the engine's current frames per second as this label's text, every frame.
 */
using Godot;

public partial class FPS : Label
{
    public override void _Process(double delta)
    {
        Text = $"FPS: {Engine.GetFramesPerSecond()}";
    }
}
