/*
 * A single-stream audio player; PlayOrContinue restarts playback only for a different non-null
 * stream.
 */
using Godot;

public partial class GlobalAudioPlayer : AudioStreamPlayer
{
	public void PlayStream(AudioStream stream)
	{
		Stop();
		Stream = stream;
		Play();
	}

	public void PlayOrContinue(AudioStream stream)
	{
		if(stream == null) { return; }
		// A matching stream is left untouched, whether or not it is playing.
		if(Stream != stream)
		{
			PlayStream(stream);
		}
	}

	public void StopStream()
	{
		Stop();
		Stream = null;
	}
}
