/*
 * Swaps scenes behind a loading screen using Godot's threaded resource loading. ChangeScene stops
 * the global audio, frees the current scene, shows the loading screen and starts loading the new
 * scene by its path. _Process polls the load status each frame and updates the progress bar. Once
 * loading ends, _FinishLoading switches to the loaded scene and hides the screen. A null path
 * means nothing is loading.
 */
using Godot;

public partial class SceneManager : Node
{
	[Export]
	private Control _loadingScreen;

	[Export]
	private ProgressBar _progressBar;

	private string _resourcePath;

	private Godot.Collections.Array _progress = new Godot.Collections.Array();

	private GlobalAudioPlayer _audioScene;

	public override void _Ready()
	{
		_audioScene = GetTree().Root.GetNodeOrNull<GlobalAudioPlayer>("GlobalAudioPlayer");
		// LoadThreadedGetStatus writes progress into index 0, so the array needs one element
		// before the first poll.
		_progress.Add(0.0);
		_resourcePath = null;
		_HideLoadingScreen();
	}

	public override void _Process(double delta)
	{
		_ChangeSceneProcess();
	}

	public void ChangeScene(PackedScene newScene)
	{
		_audioScene.StopStream();
		// Cleared so the next scene does not start paused.
		GetTree().Paused = false;
		GetTree().CurrentScene.QueueFree();

		_ShowLoadingScreen();

		_resourcePath = newScene.ResourcePath;
		ResourceLoader.LoadThreadedRequest(_resourcePath);
	}

	private void _FinishLoading()
	{
		GetTree().ChangeSceneToPacked((PackedScene)ResourceLoader.LoadThreadedGet(_resourcePath));
		_HideLoadingScreen();
		// Clearing the path stops the per-frame polling.
		_resourcePath = null;
	}

	private void _ChangeSceneProcess()
	{
		if (_resourcePath == null)
			return;

		var status = ResourceLoader.LoadThreadedGetStatus(_resourcePath, _progress);

		switch (status)
		{
			case ResourceLoader.ThreadLoadStatus.InProgress:
				// Progress is a fraction from 0 to 1, so 0.5 means half loaded.
				_progressBar.Value = (double)_progress[0];
				break;

			case ResourceLoader.ThreadLoadStatus.Loaded:
				_FinishLoading();
				break;

			case ResourceLoader.ThreadLoadStatus.InvalidResource:
			case ResourceLoader.ThreadLoadStatus.Failed:
				_FinishLoading();
				GD.Print("ERR");
				break;

			default:
				break;
		}
	}

	private void _ShowLoadingScreen()
	{
		_loadingScreen.Show();
	}

	private void _HideLoadingScreen()
	{
		_loadingScreen.Hide();
		_progressBar.Value = 0;
	}
}
