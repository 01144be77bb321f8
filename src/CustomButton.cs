/*
 * Plays the exported sound on each _OnMouseEntered call unless it is missing or already playing.
 */
using Godot;

public partial class CustomButton : TextureButton
{

	[Export] private AudioStreamPlayer _audioStreamPlayer;

    private void _OnMouseEntered()
    {
		if (_audioStreamPlayer != null && !_audioStreamPlayer.Playing)
    	{
			_audioStreamPlayer.Play();
    	}
    }
}
