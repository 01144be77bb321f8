/*
 * Main menu that shows the cursor, starts the exported game scene through the root SceneManager,
 * opens the About or Settings windows, or quits the tree.
 */
using Godot;

public partial class Menu : Control
{
	
	[Export] private Window _windowAbout;
	[Export]private PackedScene _gameScene;
	private SceneManager _sceneManager;

	public override void _Ready()
	{
		Input.MouseMode = Input.MouseModeEnum.Visible;
		// The settings window is looked up under the root rather than exported, so every use of it
		// is null-guarded.
		_windowSettings = GetTree().Root.GetNodeOrNull<Window>("SettingsDialog");
		_windowSettings?.Hide();
		_sceneManager = GetTree().Root.GetNodeOrNull<SceneManager>("SceneManager");
	}
	
	
	private void _OnStartButtonPressed()
	{
		if (_sceneManager != null)
			_sceneManager.ChangeScene(_gameScene);
	}


	private void _OnAboutButtonPressed()
	{
		_windowAbout.Show();
	}
	
	
	
	private Window _windowSettings;
	
	private void _OnSettingsButtonPressed()
	{
		_windowSettings?.Show();
	}
	
	
	
	private void _OnExitButtonPresed()
	{
		GetTree().Quit();
	}
}
