/*
 * When ready, hands the exported stream to a root-level GlobalAudioPlayer, or does nothing if none
 * exists.
 */
using Godot;

public partial class AudioStarter : Node
{
	[Export] private AudioStream _stream;
	public override void _Ready()
	{
		GlobalAudioPlayer? globalAudioPlayer = GetTree().Root.GetNodeOrNull<GlobalAudioPlayer>("GlobalAudioPlayer");
		globalAudioPlayer?.PlayOrContinue(_stream);
	}
}
