/*
 * Sets up the Enemy nodes under this node, tracks which killable ones remain, shows the count in a
 * label, and opens the finish and marks the level complete once none remain. Enemies flagged
 * CantDie get no manager and are never counted.
 */
using Godot;
using Godot.Collections;

public partial class EnemyManager : Node3D
{
	[Export] private Array<Enemy> _enemies = new Array<Enemy>();
	
	private Player _player;
	private int _enemiesTotal;
	[Export] private Finish _finish;
	[Export] private RichTextLabel _richTextLabel;
	[Export] private int _richTextLabelFontSize;
	[Export] private Vector3 _deadModifier = Vector3.Zero;

	public override void _Process(double delta)
	{
		if (_player != null && _enemies.Count <= 0)
		{
			if (!_finish.Openned) _finish.Open();
			_player.LevelComplete = true;
		}
	}
	
	public override void _Ready()
	{
		// Stays null unless the parent is a PlayingScene, and then _Process never completes the
		// level.
		_player = GetParentOrNull<PlayingScene>()?.GetPlayer();
		foreach (Node enemyNode in GetChildren())
		{
			if (enemyNode is Enemy enemy)
			{
				if (enemy.CantDie)
				{
					enemy.Initialize(_player, null, 0);
					continue;
				}
                enemy.Initialize(_player, this, _richTextLabelFontSize);
				enemy.DeadModifier = _deadModifier;
                _enemies.Add(enemy);
			}
		}
		// The total is fixed here, so after two of five are removed the label shows 3 and 5.
		_enemiesTotal = _enemies.Count;
		_UpdateLabel();
	}

	private void _UpdateLabel()
	{
		_richTextLabel.Text = "[wave amp=25 freq=8][rainbow freq=.1 sat=.8 val=.8 speed=.2][right]Целей осталось: " + _enemies.Count + " из " + _enemiesTotal + "\t[/right][/rainbow][/wave]";
	}

	public bool RemoveEnemy(Enemy enemy)
	{
		// Gives false for an enemy not in the list, but the label still refreshes.
		bool removed = _enemies.Remove(enemy);
		_UpdateLabel();
		return removed;
	}
}
