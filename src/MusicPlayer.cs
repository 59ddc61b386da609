/*
 * Plays looping background music on a panel that builds its own AudioStreamPlayer child and
 * connects volume, mute and close controls found by fixed node paths. After setup it stores itself
 * in Global.MusicPlayerInstance, so other scripts can call PlayTrack or IsPlaying. The slider
 * value is used directly as decibels.
 */
using Godot;
using System;

public partial class MusicPlayer : PanelContainer
{
	private AudioStreamPlayer _audioPlayer;
	private HSlider _volumeSlider;
	private Button _muteButton;
	private Button _closeButton;
	private Label _trackLabel;

	public override void _Ready()
	{
		_audioPlayer = new AudioStreamPlayer();
		_audioPlayer.Name = "AudioPlayer";
		_audioPlayer.Stream = GD.Load<AudioStream>("res://assets/audio/BioFoundry_Battle_Theme_v2.mp3");
		_audioPlayer.VolumeDb = 0.0f;
		_audioPlayer.Autoplay = true;
		// Replaying on Finished loops any track, including ones later set through PlayTrack.
		_audioPlayer.Finished += () => _audioPlayer.Play();
		AddChild(_audioPlayer);

		// Find nodes via new path
		_volumeSlider = GetNode<HSlider>("MarginContainer/VBox/VolumeBox/VolumeSlider");
		_muteButton = GetNode<Button>("MarginContainer/VBox/Controls/MuteButton");
		_volumeSlider = GetNode<HSlider>("MarginContainer/VBox/VolumeBox/VolumeSlider");
		_muteButton = GetNode<Button>("MarginContainer/VBox/Controls/MuteButton");
		_closeButton = GetNode<Button>("MarginContainer/VBox/Header/CloseButton");
		_trackLabel = GetNode<Label>("MarginContainer/VBox/TrackPanel/MarginContainer/VBox/TrackLabel");

		_volumeSlider.ValueChanged += OnVolumeChanged;
		_muteButton.Pressed += OnMutePressed;
		_closeButton.Pressed += OnClosePressed;

		GD.Print("[MusicPlayer] 🎵 Initialized");
		
		// Registration comes last, once the player and controls exist, so callers never reach a
		// half-built instance.
		Global.MusicPlayerInstance = this;
	}
	
	// Logic for other scripts to play specific tracks
	public void PlayTrack(string path)
	{
		GD.Print($"[MusicPlayer] Request to play: {path}");
		
		if (_audioPlayer == null) {
			GD.PrintErr("[MusicPlayer] _audioPlayer is null!");
			return;
		}
		
		// Don't restart if already playing same track
		if (_audioPlayer.Stream != null && _audioPlayer.Stream.ResourcePath == path && _audioPlayer.Playing) {
			GD.Print("[MusicPlayer] Already playing this track.");
			return;
		}

		_audioPlayer.Stream = GD.Load<AudioStream>(path);
		_audioPlayer.Play();
		UpdateTrackLabel(path);
	}

	// Check if specific track is playing
	public bool IsPlaying(string path)
	{
		if (_audioPlayer == null || _audioPlayer.Stream == null) return false;
		return _audioPlayer.Stream.ResourcePath == path && _audioPlayer.Playing;
	}

	private void UpdateTrackLabel(string path)
	{
		string filename = System.IO.Path.GetFileNameWithoutExtension(path);
		// Clean up underscores
		string title = filename.Replace("_", " ");
		if (_trackLabel != null) _trackLabel.Text = $"♪ {title}";
	}
	
	// Default music
	public void PlayDefault()
	{
		PlayTrack("res://assets/audio/BioFoundry_Battle_Theme_v2.mp3");
	}

	public void ToggleVisibility()
	{
		Visible = !Visible; 
	}
	
	private void OnClosePressed()
	{
		Visible = false;
	}
	
	private void OnVolumeChanged(double value)
	{
		// While muted, slider moves are ignored, so unmuting restores the volume from before the
		// mute.
		if (_audioPlayer != null && !_isMuted) {
			_audioPlayer.VolumeDb = (float)value;
		}
	}
	
	private bool _isMuted = false;
	private float _lastVolume = 0.0f;

	private void OnMutePressed()
	{
		if (_audioPlayer == null) return;
		
		// Toggling first means the slider update on unmute runs OnVolumeChanged with _isMuted
		// already false, which applies the same restored decibel value again.
		_isMuted = !_isMuted;
		if (_isMuted) {
			_lastVolume = _audioPlayer.VolumeDb;
			_audioPlayer.VolumeDb = -80.0f;
			_muteButton.Text = "🔇";
		} else {
			_audioPlayer.VolumeDb = _lastVolume;
			_volumeSlider.Value = _lastVolume;
			_muteButton.Text = "🔊";
		}
	}
}
