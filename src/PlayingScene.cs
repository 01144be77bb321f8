/*
 * Runs a level: each frame it reads the pause, restart and debug-only next-level keys, and it
 * handles the pause menu buttons and the finish trigger. Level changes go through a SceneManager
 * found at the tree root. SetPause pauses or resumes the tree and shows or hides the pause menu.
 * On resume it also copies mouse sensitivity from the root SettingsDialog and hides the dialogs.
 * The cursor is captured during play and freed while paused.
 */
using Godot;

public partial class PlayingScene : Node3D
{
	[Export]
	private Window _exitWindowConfirm;

	[Export]
	private Control _pauseMenu;

	[Export]
	private Player _player;

	[Export]
	private PackedScene _nextLevel;

	[Export]
	private bool _debug;

	private SettingsDialog _windowSettings;

	private SceneManager _sceneManager;

	public Player GetPlayer()
	{
		return _player;
	}

	public override void _Ready()
	{
		// Получаем окно настроек один раз при старте
		_windowSettings = GetTree().Root.GetNodeOrNull<SettingsDialog>("SettingsDialog");

		SetPause(false);
		_CaptureMouse(true);

		_sceneManager = GetTree().Root.GetNodeOrNull<SceneManager>("SceneManager");

		_player.MouseSensivity = _windowSettings.MouseSensivity;
	}

	public override void _Process(double delta)
	{
		if (Input.IsActionJustPressed("ui_pause"))
		{
			// The new state is the opposite of the tree's current pause flag, so one key both
			// pauses and resumes, and the cursor is captured only when resuming.
			bool pause = !GetTree().Paused;
			SetPause(pause);
			_CaptureMouse(!pause);
		}

		if (Input.IsActionJustPressed("ui_restart"))
		{
			_Restart();
		}

		if (_debug && Input.IsActionJustPressed("ui_next_level"))
		{
			NextLevel();
		}
	}

	public void NextLevel()
	{
		// With no next level set in the editor, the cutscene scene is loaded as the fallback.
		if (_nextLevel == null)
		{
			_nextLevel = ResourceLoader.Load<PackedScene>("res://levels/cutscene.tscn");
		}

		_sceneManager?.ChangeScene(_nextLevel);
	}

	private void _CaptureMouse(bool capture = true)
	{
		Input.MouseMode = capture ? Input.MouseModeEnum.Captured : Input.MouseModeEnum.Visible;
	}

	private void _OnContinueButtonPressed()
	{
		// Only the Continue button sets this flag, not resuming with the pause key.
		_player.DropAttack = true;
		SetPause(false);
		_CaptureMouse(true);
	}

	private void _OnSettingsButtonPressed()
	{
		_windowSettings?.Show();
	}

	private void _OnRestartButtonPressed()
	{
		_Restart();
	}

	private void _OnExitConfirm()
	{
		// Unpausing and freeing the cursor first means the menu starts with a visible pointer.
		GetTree().Paused = false;
		_CaptureMouse(false);

		var sceneMenu = ResourceLoader.Load<PackedScene>("res://ui/menu/menu.tscn");
		_sceneManager?.ChangeScene(sceneMenu);
	}

	private void _OnMenuButtonPressed()
	{
		_exitWindowConfirm?.Show();
	}

	private void _Restart()
	{
		// The tree's pause flag survives a scene reload, so it is cleared before reloading.
		SetPause(false);
		GetTree().ReloadCurrentScene();
	}

	public void SetPause(bool pause)
	{
		GetTree().Paused = pause;
		_pauseMenu.Visible = pause;

		if (!pause)
		{
			// Reapplied on every resume, so sensitivity changed in the settings dialog takes
			// effect.
			_player.MouseSensivity = _windowSettings.MouseSensivity;
			_exitWindowConfirm?.Hide();
			_windowSettings?.Hide();
		}
	}

	private void _OnNodeFinishEntered(Node3D node)
	{
		// Bodies other than the player entering the finish area are ignored.
		if (node == _player)
		{
			NextLevel();
		}
	}
}
