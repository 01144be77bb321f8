/*
 * Finds the root SceneManager once when ready; NextLevel then loads the menu scene and switches to
 * it, skipping the switch if no manager was found.
 */
using Godot;

public partial class Cutscene : Node
{
	private SceneManager _sceneManager;
	public override void _Ready()
	{
		_sceneManager = GetTree().Root.GetNodeOrNull<SceneManager>("SceneManager");
    }

		public void NextLevel()
    {
        PackedScene nextMenu = ResourceLoader.Load<PackedScene>("res://ui/menu/menu.tscn");
        _sceneManager?.ChangeScene(nextMenu);
    }
}
