/*
 * An Enemy that writes its damage amount onto each assigned Label3D and damages the player when
 * the player's body enters its area.
 */
using Godot;

public partial class DamagingWall : Enemy
{
	[Export] private int _damage = 1;
	[Export] private Godot.Collections.Array<Label3D> _labels;
	public override void _Ready()
	{
		base._Ready();
		if(_labels.Count == 0) { return; }
		foreach(Label3D label in _labels)
		{
			// With _damage 1, each label reads "-1↯".
			label.Text = "-" + _damage.ToString() + "↯";
		}
	}

	protected override void _PlayerInArea(Node3D body)
	{
		if(body == _player)
		{
			_player.Damage(_damage);
		}
	}
}
