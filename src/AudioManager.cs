using Godot;
using System;

public partial class AudioManager : AudioStreamPlayer
{
    private float _previousVolume = 50.0f;

    /// <summary>
    /// Nothing plays if loading fails; only an error is printed.
    /// </summary>
    public override void _Ready()
    {
        GD.Print("🔍 Setting up AudioStreamPlayer...");

        // Loads the compressed MP3 music track from the project path
        var stream = GD.Load<AudioStream>("res://code/music_gen/IxdeRio_Cosmic_Convergence.mp3");
        
        if (stream != null)
        {
            Stream = stream;
            VolumeDb = 0.0f; // Unity gain
            Play();
            
            // Connect signal for seamless automatic looping
            Finished += () => Play();
            
            GD.Print("✅ Music file loaded and playing.");
        }
        else
        {
            GD.PrintErr("❌ ERROR: Failed to load music file! Check the path.");
        }
    }

    public void ToggleMute()
    {
        // -80 dB is treated as the mute level; any louder volume counts as unmuted.
        if (VolumeDb > -80f)
        {
            // Convert current decibel value back to a 0 to 100 slider scalar
            _previousVolume = Mathf.DbToLinear(VolumeDb) * 100.0f;
            VolumeDb = -80f;
            GD.Print("🔇 Music Muted");
        }
        else
        {
            // Re-applies the preserved slider percentage value
            VolumeDb = Mathf.LinearToDb(_previousVolume / 100.0f);
            GD.Print($"🔊 Music Unmuted: Volume at {_previousVolume}");
        }
    }

    public void SetVolume(float value)
    {
        // Converts linear 0-100 scale from the UI slider into decibels
        float newDb = Mathf.LinearToDb(value / 100.0f);
        
        VolumeDb = newDb;
        GD.Print($"🔊 Volume set to: {value} ({newDb} dB)");
    }
}
