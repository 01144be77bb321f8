/*
 * Edits audio bus volumes, mouse sensitivity, fullscreen and vsync through its controls. _Ready
 * resolves the bus indices by name, then UpdateValues copies the current engine state into the
 * controls, and each later showing of the dialog repeats that refresh. The slider and toggle
 * handlers write straight back to AudioServer, DisplayServer or MouseSensivity.
 */
using Godot;

public partial class SettingsDialog : AcceptDialog
{
	
	[Export]
	public float MouseSensivity { get; set; } = 0.2f;
	
	
	[Export] private AudioStreamPlayer _audioPlayer;
	
	
	private int _masterSoundId;
	private int _musicSoundId;
	private int _sfxSoundId;
	
	
	[Export] private Slider _soundSlider_master;
	[Export] private Slider _soundSlider_music;
	[Export] private Slider _soundSlider_sfx;
	[Export] private Slider _mouseSenceSlider;
	[Export] private CheckButton _checkButton_FS;
	[Export] private CheckButton _checkButton_VS;



	public override void _Ready()
	{
		// The indices must be set before UpdateValues reads volumes; an unknown bus name yields
		// -1.
		_masterSoundId = AudioServer.GetBusIndex("Master");
		_musicSoundId = AudioServer.GetBusIndex("Music");
		_sfxSoundId = AudioServer.GetBusIndex("SFX");
		
		UpdateValues();
	}


	public void UpdateValues()
	{
		_soundSlider_master.Value = AudioServer.GetBusVolumeDb(_masterSoundId);
		_soundSlider_music.Value = AudioServer.GetBusVolumeDb(_musicSoundId);
		_soundSlider_sfx.Value = AudioServer.GetBusVolumeDb(_sfxSoundId);
		_mouseSenceSlider.Value = MouseSensivity;
		
		
		// Window 0 is the main window; vsync modes other than Enabled leave the box unchecked.
		_checkButton_VS.ButtonPressed = DisplayServer.WindowGetVsyncMode(0) == DisplayServer.VSyncMode.Enabled;
		_checkButton_FS.ButtonPressed = DisplayServer.WindowGetMode(0) == DisplayServer.WindowMode.Fullscreen;
	}


	private void _ChangeSoundVolume(int busId, float value)
	{
		// Values at or below -30 dB mute the bus, so -30 mutes while -29.5 stays audible.
		AudioServer.SetBusMute(busId, value <= -30);
		AudioServer.SetBusVolumeDb(busId, value);
	}




	private void _OnMasterSliderValueChanged(float value)
	{
		_ChangeSoundVolume(_masterSoundId, value);
	}


	private void _OnMusicliderValueChanged(float value)
	{
		_ChangeSoundVolume(_musicSoundId, value);
	}

	private void _OnSFXSliderValueChanged(float value)
	{
		_ChangeSoundVolume(_sfxSoundId, value);
		// Plays a sample so the new SFX level can be heard, without restarting one already in
		// progress.
		if (_audioPlayer != null && !_audioPlayer.IsPlaying())
		{
			_audioPlayer.Play();
		}
	}

	
	
	
	private void _OnFS_VideoToggled(bool toogled)
	{
		var win_mode = toogled ? DisplayServer.WindowMode.Fullscreen : DisplayServer.WindowMode.Windowed;
		DisplayServer.WindowSetMode(win_mode);
	}

	
	
	
	private void _OnVS_VideoToggled(bool toogled)
	{
		var vs_mode = toogled ? DisplayServer.VSyncMode.Enabled : DisplayServer.VSyncMode.Disabled;
		DisplayServer.WindowSetVsyncMode(vs_mode);
	}


	private void _OnMouseSenceSliderValueChanged(float value)
	{
		MouseSensivity = value;
	}


	private void _OnVisibilityChanged()
	{
		if (!Visible)
			return;
		UpdateValues();
	}
}
