// The start: does the Godot engine's part for the game in src/ (project settings, autoloads, the
// scenes, frames and input) on the stand-in in stubs/, then runs typed commands, one a line.
using System;
using System.Globalization;
using System.Linq;
using Godot;
using Godot.Collections;
using static Godot.Node.ProcessModeEnum;

// Fixes number parsing and printing to the invariant culture, so "0.5" given to float.Parse and
// the "1.02s" or "-10dB" that show prints read the same on any machine.
CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
SceneTree tree = new();
// Only these four names can be pressed through the action command; any other name prints an error
// line and presses nothing.
string[] actions = { "ui_lmb", "ui_pause", "ui_restart", "ui_next_level" };
// AddBus appends, so BusCount - 1 is always the bus just made: Master stays at index 0, Music
// becomes 1 and SFX 2.
foreach (string bus in new[] { "Music", "SFX" })
{
	AudioServer.AddBus();
	AudioServer.SetBusName(AudioServer.BusCount - 1, bus);
}

T Res<T>(string path, T resource) where T : Resource
{
	// Registers the resource in the loader's cache under its path, so later ResourceLoader.Load
	// calls with that path return this same object.
	resource.TakeOverPath(path);
	return resource;
}

// A node as a scene file gives it: its name, its parent, its exported members.
T Add<T>(Node parent, string name, T node, params object[] exports) where T : Node
{
	node.Name = name;
	// A null parent leaves the node off the tree, so its children and exports can be filled in
	// before it is added and its _Ready runs.
	parent?.AddChild(node);
	return Exports(node, exports);
}

T Exports<T>(T node, params object[] exports) where T : Node
{
	// Exports come in name/value pairs, with the name at even indexes; an odd count makes
	// exports[i + 1] throw an IndexOutOfRangeException.
	for (int i = 0; i < exports.Length; i += 2) node.Set((string)exports[i], exports[i + 1]);
	return node;
}

void On(GodotObject from, string signal, GodotObject to, string method) => from.Connect(signal, new Callable(to, method));

AudioStream hover = Res("res://sounds/hover.wav", new AudioStream { Length = 0.3 });
AudioStream sample = Res("res://sounds/sample.wav", new AudioStream { Length = 0.5 });
AudioStream menuMusic = Res("res://music/menu.ogg", new AudioStream { Length = 120 });
AudioStream levelMusic = Res("res://music/level.ogg", new AudioStream { Length = 120 });
AudioStream cutsceneMusic = Res("res://music/cutscene.ogg", new AudioStream { Length = 120 });
PackedScene menuScene = Res("res://ui/menu/menu.tscn", new PackedScene());
PackedScene level1 = Res("res://levels/level1.tscn", new PackedScene());
PackedScene level2 = Res("res://levels/level2.tscn", new PackedScene());
PackedScene cutscene = Res("res://levels/cutscene.tscn", new PackedScene());

// Autoloads, in the project's order.
GlobalAudioPlayer audio = Add(tree.Root, "GlobalAudioPlayer", new GlobalAudioPlayer());
SceneManager sceneManager = Add(null, "SceneManager", new SceneManager());
Control loading = Add(sceneManager, "LoadingScreen", new Control());
tree.Root.AddChild(Exports(sceneManager, "_loadingScreen", loading, "_progressBar", Add(loading, "ProgressBar", new ProgressBar())));
// Always lets the dialog keep processing while the tree is paused, since CanProcess accepts Always
// in both states.
SettingsDialog settings = Add(null, "SettingsDialog", new SettingsDialog { ProcessMode = Always });
settings.Set("_audioPlayer", Add(settings, "Sample", new AudioStreamPlayer { Stream = sample }));
// Each control is added, stored in its private field and connected: sliders on value_changed,
// which passes the new value, and check buttons on toggled. The handler names are spelled exactly
// as the receiving class declares them, because Call looks them up by name.
foreach ((Control control, string field, string method) in new (Control, string, string)[] {
	(new HSlider { Name = "Master" }, "_soundSlider_master", "_OnMasterSliderValueChanged"),
	(new HSlider { Name = "Music" }, "_soundSlider_music", "_OnMusicliderValueChanged"),
	(new HSlider { Name = "SFX" }, "_soundSlider_sfx", "_OnSFXSliderValueChanged"),
	(new HSlider { Name = "MouseSense" }, "_mouseSenceSlider", "_OnMouseSenceSliderValueChanged"),
	(new CheckButton { Name = "Fullscreen" }, "_checkButton_FS", "_OnFS_VideoToggled"),
	(new CheckButton { Name = "Vsync" }, "_checkButton_VS", "_OnVS_VideoToggled") })
{
	settings.AddChild(control);
	settings.Set(field, control);
	On(control, control is HSlider ? "value_changed" : "toggled", settings, method);
}
// Connected before the dialog enters the root, so the signal is already wired when the dialog is
// first shown.
On(settings, "visibility_changed", settings, "_OnVisibilityChanged");
tree.Root.AddChild(settings);

// Build runs on every Instantiate, so each change to this scene, including a return from a level,
// gets fresh nodes.
menuScene.Build = () =>
{
	// Starting from the menu leads to level 1, through this export.
	Menu menu = Add(null, "Menu", new Menu(), "_gameScene", level1);
	menu.Set("_windowAbout", Add(menu, "AboutWindow", new AcceptDialog()));
	foreach ((string name, string method) in new[] { ("StartButton", "_OnStartButtonPressed"), ("AboutButton", "_OnAboutButtonPressed"),
		("SettingsButton", "_OnSettingsButtonPressed"), ("ExitButton", "_OnExitButtonPresed") })
	{
		CustomButton button = Add(menu, name, new CustomButton());
		button.Set("_audioStreamPlayer", Add(button, "Hover", new AudioStreamPlayer { Stream = hover }));
		On(button, "pressed", menu, method);
		On(button, "mouse_entered", button, "_OnMouseEntered");
	}
	Add(menu, "Music", new AudioStarter(), "_stream", menuMusic);
	return menu;
};

// Builds one level; next is the scene its finish leads to, and debug turns on its debug key. Level
// 1 uses level 2 with debug on, while level 2 passes null and false.
Node Level(PackedScene next, bool debug)
{
	// The level root runs Always, so it keeps reading the pause key while paused. The player,
	// finish, enemies and crate are set to Pausable, so they stop while paused.
	PlayingScene level = Add(null, "Level", new PlayingScene { ProcessMode = Always }, "_nextLevel", next, "_debug", debug);
	Player player = Add(level, "Player", new Player { ProcessMode = Pausable });
	Node3D cameraNode = Add(player, "CameraNode", new Node3D { Position = new Vector3(0, 1.5f, 0) });
	// The camera's assigned animation is "run", a 0.5 s loop, so Play() without a name starts it.
	AnimationPlayer cameraAnim = Add(player, "CameraAnim", new AnimationPlayer { AssignedAnimation = "run" });
	cameraAnim.AddAnimation("run", 0.5, true);
	AnimationPlayer fxAnim = Add(player, "FxAnim", new AnimationPlayer());
	fxAnim.AddAnimation("impact", 0.3, false);
	fxAnim.AddAnimation("damage", 0.3, false);
	Exports(player, "_cameraNode", cameraNode, "_camera", Add(cameraNode, "Camera", new Camera3D()),
		"_attackRay", Add(cameraNode, "AttackRay", new RayCast3D()), "_cameraAnim", cameraAnim, "_fxAnim", fxAnim,
		"_textLabel", Add(player, "PointsLabel", new RichTextLabel()), "_pushedTextScale", new Vector2(1.5f, 1.5f),
		"_aim", Add(player, "Aim", new Control()), "_deathScreen", Add(player, "DeathScreen", new Control { Visible = false }));

	Control pauseMenu = Add(level, "PauseMenu", new Control { Visible = false });
	foreach ((string name, string method) in new[] { ("ContinueButton", "_OnContinueButtonPressed"), ("SettingsButton", "_OnSettingsButtonPressed"),
		("RestartButton", "_OnRestartButtonPressed"), ("MenuButton", "_OnMenuButtonPressed") })
		On(Add(pauseMenu, name, new TextureButton()), "pressed", level, method);
	AcceptDialog exitConfirm = Add(level, "ExitConfirm", new AcceptDialog());
	On(exitConfirm, "confirmed", level, "_OnExitConfirm");
	Exports(level, "_exitWindowConfirm", exitConfirm, "_pauseMenu", pauseMenu, "_player", player);

	// The finish sits 20 units ahead along -Z from the player at the origin.
	Finish finish = Add(level, "Finish", new Finish { ProcessMode = Pausable, Position = new Vector3(0, 0, -20) });
	AnimationPlayer open = Add(finish, "Anim", new AnimationPlayer());
	open.AddAnimation("open", 1, false);
	finish.Set("_anim", open);
	On(finish, "body_entered", level, "_OnNodeFinishEntered");

	// Points 0, 2 and 5 let each touch rule be shown; 5 is past the gradient's last colour.
	EnemyManager enemyManager = Add(level, "EnemyManager", new EnemyManager { ProcessMode = Pausable }, "_finish", finish, "_richTextLabelFontSize", 48, "_deadModifier", new Vector3(0, 2, 0));
	enemyManager.Set("_richTextLabel", Add(enemyManager, "TargetsLabel", new RichTextLabel()));
	Gradient gradient = new() { Colors = new[] { new Color(1, 1, 1), new Color(1, 1, 0), new Color(1, 0.5f, 0), new Color(1, 0, 0) } };
	// Enemies stand at x = number * 4 - 8, z = -8: that is (-4,0,-8), (0,0,-8) and (4,0,-8), worth
	// 0, 2 and 5 points.
	foreach ((int number, int points) in new[] { (1, 0), (2, 2), (3, 5) })
	{
		Enemy enemy = Add(enemyManager, "Enemy" + number, new Enemy { Position = new Vector3(number * 4 - 8, 0, -8) }, "_points", points, "_pointsGradient", gradient);
		Add(enemy, "CollisionShape3D", new CollisionShape3D());
		RigidBody3D head = Add(enemy, "Head", new RigidBody3D { Position = new Vector3(0, 1.5f, 0) });
		Add(head, "CollisionShape3D", new CollisionShape3D());
		AnimationPlayer anim = Add(enemy, "Anim", new AnimationPlayer());
		// The shooting keys fire as time passes. At 0 s _isShooting turns true and at 0.5 s the
		// beam is shown. At 1 s _FinishShooting runs and then _isShooting turns false, both in
		// that order within the same frame.
		anim.AddAnimation("shooting", 1, false, new(0, enemy, "set", "_isShooting", true), new(0.5, enemy, "_ShowShoot"),
			new(1, enemy, "_FinishShooting"), new(1, enemy, "set", "_isShooting", false));
		anim.AddAnimation("dead", 1, false);
		On(Add(enemy, "Area", new Area3D()), "body_entered", enemy, "_OnAreaBodyEntered");
		Exports(enemy, "_label", Add(enemy, "Label", new Label3D()), "_head", head, "_rayCast", Add(head, "RayCast", new RayCast3D()),
			"_animationPlayer", anim, "_shootingMesh", Add(enemy, "Beam", new MeshInstance3D()));
	}
	// The wall is counted under the manager like an enemy, but it cannot shoot or die, is frozen,
	// and stands 8 units behind the player.
	DamagingWall wall = Add(enemyManager, "Wall", new DamagingWall { CanShoot = false, CantDie = true, Freeze = true, Position = new Vector3(0, 0, 8) }, "_damage", 2);
	Add(wall, "CollisionShape3D", new CollisionShape3D());
	wall.Set("_labels", new Array<Label3D> { Add(wall, "Label1", new Label3D()), Add(wall, "Label2", new Label3D()) });
	On(Add(wall, "Area", new Area3D()), "body_entered", wall, "_OnAreaBodyEntered");

	// The crate is the one body besides the player that tests send into areas, so that touches by
	// something other than the player can be checked.
	PhysycsBody crate = Add(level, "Crate", new PhysycsBody { ProcessMode = Pausable, Position = new Vector3(8, 0, 0) });
	Add(crate, "CollisionShape3D", new CollisionShape3D());
	foreach (string piece in new[] { "Piece1", "Piece2" })
		Add(Add(crate, piece, new RigidBody3D()), "CollisionShape3D", new CollisionShape3D());
	On(Add(crate, "Area", new Area3D()), "body_entered", crate, "_OnAreaBodyEntered");
	Add(level, "Music", new AudioStarter(), "_stream", levelMusic);
	return level;
}
level1.Build = () => Level(level2, true);
level2.Build = () => Level(null, false);

cutscene.Build = () =>
{
	Cutscene scene = Add(null, "Cutscene", new Cutscene());
	AnimationPlayer anim = Add(scene, "Anim", new AnimationPlayer { Autoplay = "play" });
	// The only key lies at the animation's end, 5 s, so NextLevel runs on the frame the position
	// reaches 5, which is 300 frames at 1/60 s.
	anim.AddAnimation("play", 5, false, new AnimationPlayer.Key(5, scene, "NextLevel"));
	Add(scene, "Music", new AudioStarter(), "_stream", cutsceneMusic);
	return scene;
};

// The menu is instantiated and readied here, so the first Report already prints it.
tree.ChangeSceneToPacked(menuScene);

// Paths are relative to the root, such as "Level/Player". A missing node throws, and the loop
// prints that as "error: no node ...".
Node Find(string path) => tree.Root.GetNodeOrNull<Node>(path) ?? throw new ArgumentException("no node " + path);

object Value(string text) => text switch
{
	"-" => null,
	"true" or "false" => bool.Parse(text),
	_ when text.Split(',') is [string x, string y, string z] => new Vector3(float.Parse(x), float.Parse(y), float.Parse(z)),
	_ when double.TryParse(text, out double number) => number,
	// A path that nothing registered stands for a scene file that cannot load.
	_ when text.StartsWith("res://") => ResourceLoader.Load<Resource>(text) ?? new PackedScene { ResourcePath = text },
	_ => Find(text),
};

// Prints "-" when there is no current scene, for example between leaving the last level and the
// menu coming back.
string SceneText() => tree.CurrentScene == null ? "-" : $"{tree.CurrentScene.Name} {tree.CurrentScene.SceneFilePath}";
Node lastScene = null;
// Prints a scene line only when the current scene node changes. A restart that reloads the same
// file still prints a new line, because the comparison is by node identity.
void Report()
{
	if (tree.CurrentScene == lastScene) return;
	lastScene = tree.CurrentScene;
	Console.WriteLine("scene " + SceneText());
}

Report();
string line;
// The loop ends at end of input or once the game has called Quit.
while (!tree.Quitting && (line = Console.ReadLine()) != null)
{
	string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
	try
	{
		switch (words.FirstOrDefault())
		{
			case null:
				break;
			case "wait":
				// Stops early if a frame made the game quit, and reports any scene change after
				// every frame.
				for (int frames = int.Parse(words[1]); frames > 0 && !tree.Quitting; frames--)
				{
					tree.Frame();
					Report();
				}
				break;
			case "action" when actions.Contains(words[1]):
				Input.ActionPress(words[1]);
				break;
			case "action":
				Console.WriteLine("error: unknown action " + words[1]);
				break;
			case "mouse":
				// The motion is only queued; nodes receive it in _Input during the next frame, so
				// a wait must follow.
				Input.ParseInputEvent(new InputEventMouseMotion { Relative = new Vector2(float.Parse(words[1]), float.Parse(words[2])) });
				break;
			case "emit":
				// The words after the signal name become the signal's arguments, each converted by
				// Value; for example, "Level/Player" becomes the player node.
				Find(words[1]).EmitSignal(words[2], words.Skip(3).Select(Value).ToArray());
				break;
			case "set":
				Find(words[1]).Set(words[2], Value(words[3]));
				break;
			case "get":
				// Nodes print as their name, resources as their path and null as "-". Anything
				// else prints through its ToString, such as "(0, 0, 0)" for a Vector3.
				Console.WriteLine(Find(words[1]).Get(words[2]) switch { null => "-", Node node => node.Name, Resource r => r.ResourcePath, object v => v });
				break;
			case "show":
				string buses = string.Join(" ", Enumerable.Range(0, AudioServer.BusCount).Select(i =>
					$"{AudioServer.GetBusName(i)}={AudioServer.GetBusVolumeDb(i)}dB{(AudioServer.IsBusMute(i) ? "(muted)" : "")}"));
				// The music field comes from the GlobalAudioPlayer autoload. It shows the stream's
				// path and the position with two decimals, or "-" when nothing plays.
				string music = audio.Playing ? $"{audio.Stream.ResourcePath}@{audio.GetPlaybackPosition():0.00}s" : "-";
				Console.WriteLine($"scene={SceneText()} paused={tree.Paused} mouse={Input.MouseMode} window={DisplayServer.WindowGetMode()} " +
					$"vsync={DisplayServer.WindowGetVsyncMode()} {buses} music={music}");
				break;
			default:
				Console.WriteLine("error: unknown command " + words[0]);
				break;
		}
	}
	catch (Exception e)
	{
		// Calls reach the game's methods through reflection, which wraps their exceptions in a
		// TargetInvocationException; the inner message is the game's own.
		Console.WriteLine("error: " + (e.InnerException ?? e).Message);
	}
	// Also catches scene changes made directly by a command, such as an emit that reloads the
	// level, without any wait.
	Report();
}
// After Quit, the remaining input lines are never run, so "quit" is the last line printed.
if (tree.Quitting) Console.WriteLine("quit");
