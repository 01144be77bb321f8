/*
 * An area that Open marks as opened and animates with "open".
 */
using Godot;

public partial class Finish : Area3D
{
	[Export] private AnimationPlayer _anim;
	public bool Openned {get;set;} = false;

	public void Open()
	{
		Openned = true;
		_anim.Play("open");
	}
}
