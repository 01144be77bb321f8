// The start: does the Godot engine's part for the game in src/ (project settings, autoloads, the
// scenes, frames and input) on the stand-in in stubs/, then runs typed commands, one a line.
using System;
using System.Globalization;
using System.Linq;
using Godot;
using Godot.Collections;
using static Godot.Node.ProcessModeEnum;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
SceneTree tree = new();
string[] actions = { "ui_lmb", "ui_pause", "ui_restart", "ui_next_level" };
foreach (string bus in new[] { "Music", "SFX" })
{
	AudioServer.AddBus();
	AudioServer.SetBusName(AudioServer.BusCount - 1, bus);
}

T Res<T>(string path, T resource) where T : Resource
{
	resource.TakeOverPath(path);
	return resource;
}

// A node as a scene file gives it: its name, its parent, its exported members.
T N<T>(Node parent, string name, T node, params object[] exports) where T : Node
{
	node.Name = name;
	parent?.AddChild(node);
	return E(node, exports);
}

T E<T>(T node, params object[] exports) where T : Node
{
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
GlobalAudioPlayer audio = N(tree.Root, "GlobalAudioPlayer", new GlobalAudioPlayer());
SceneManager sceneManager = N(null, "SceneManager", new SceneManager());
Control loading = N(sceneManager, "LoadingScreen", new Control());
tree.Root.AddChild(E(sceneManager, "_loadingScreen", loading, "_progressBar", N(loading, "ProgressBar", new ProgressBar())));
SettingsDialog settings = N(null, "SettingsDialog", new SettingsDialog { ProcessMode = Always });
settings.Set("_audioPlayer", N(settings, "Sample", new AudioStreamPlayer { Stream = sample }));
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
On(settings, "visibility_changed", settings, "_OnVisibilityChanged");
tree.Root.AddChild(settings);

menuScene.Build = () =>
{
	Menu menu = N(null, "Menu", new Menu(), "_gameScene", level1);
	menu.Set("_windowAbout", N(menu, "AboutWindow", new AcceptDialog()));
	foreach ((string name, string method) in new[] { ("StartButton", "_OnStartButtonPressed"), ("AboutButton", "_OnAboutButtonPressed"),
		("SettingsButton", "_OnSettingsButtonPressed"), ("ExitButton", "_OnExitButtonPresed") })
	{
		CustomButton button = N(menu, name, new CustomButton());
		button.Set("_audioStreamPlayer", N(button, "Hover", new AudioStreamPlayer { Stream = hover }));
		On(button, "pressed", menu, method);
		On(button, "mouse_entered", button, "_OnMouseEntered");
	}
	N(menu, "Music", new AudioStarter(), "_stream", menuMusic);
	return menu;
};

Node Level(PackedScene next, bool debug)
{
	PlayingScene level = N(null, "Level", new PlayingScene { ProcessMode = Always }, "_nextLevel", next, "_debug", debug);
	Player player = N(level, "Player", new Player { ProcessMode = Pausable });
	Node3D cameraNode = N(player, "CameraNode", new Node3D { Position = new Vector3(0, 1.5f, 0) });
	AnimationPlayer cameraAnim = N(player, "CameraAnim", new AnimationPlayer { AssignedAnimation = "run" });
	cameraAnim.AddAnimation("run", 0.5, true);
	AnimationPlayer fxAnim = N(player, "FxAnim", new AnimationPlayer());
	fxAnim.AddAnimation("impact", 0.3, false);
	fxAnim.AddAnimation("damage", 0.3, false);
	E(player, "_cameraNode", cameraNode, "_camera", N(cameraNode, "Camera", new Camera3D()),
		"_attackRay", N(cameraNode, "AttackRay", new RayCast3D()), "_cameraAnim", cameraAnim, "_fxAnim", fxAnim,
		"_textLabel", N(player, "PointsLabel", new RichTextLabel()), "_pushedTextScale", new Vector2(1.5f, 1.5f),
		"_aim", N(player, "Aim", new Control()), "_deathScreen", N(player, "DeathScreen", new Control { Visible = false }));

	Control pauseMenu = N(level, "PauseMenu", new Control { Visible = false });
	foreach ((string name, string method) in new[] { ("ContinueButton", "_OnContinueButtonPressed"), ("SettingsButton", "_OnSettingsButtonPressed"),
		("RestartButton", "_OnRestartButtonPressed"), ("MenuButton", "_OnMenuButtonPressed") })
		On(N(pauseMenu, name, new TextureButton()), "pressed", level, method);
	AcceptDialog exitConfirm = N(level, "ExitConfirm", new AcceptDialog());
	On(exitConfirm, "confirmed", level, "_OnExitConfirm");
	E(level, "_exitWindowConfirm", exitConfirm, "_pauseMenu", pauseMenu, "_player", player);

	Finish finish = N(level, "Finish", new Finish { ProcessMode = Pausable, Position = new Vector3(0, 0, -20) });
	AnimationPlayer open = N(finish, "Anim", new AnimationPlayer());
	open.AddAnimation("open", 1, false);
	finish.Set("_anim", open);
	On(finish, "body_entered", level, "_OnNodeFinishEntered");

	// Points 0, 2 and 5 let each touch rule be shown; 5 is past the gradient's last colour.
	EnemyManager enemyManager = N(level, "EnemyManager", new EnemyManager { ProcessMode = Pausable }, "_finish", finish, "_richTextLabelFontSize", 48, "_deadModifier", new Vector3(0, 2, 0));
	enemyManager.Set("_richTextLabel", N(enemyManager, "TargetsLabel", new RichTextLabel()));
	Gradient gradient = new() { Colors = new[] { new Color(1, 1, 1), new Color(1, 1, 0), new Color(1, 0.5f, 0), new Color(1, 0, 0) } };
	foreach ((int number, int points) in new[] { (1, 0), (2, 2), (3, 5) })
	{
		Enemy enemy = N(enemyManager, "Enemy" + number, new Enemy { Position = new Vector3(number * 4 - 8, 0, -8) }, "_points", points, "_pointsGradient", gradient);
		N(enemy, "CollisionShape3D", new CollisionShape3D());
		RigidBody3D head = N(enemy, "Head", new RigidBody3D { Position = new Vector3(0, 1.5f, 0) });
		N(head, "CollisionShape3D", new CollisionShape3D());
		AnimationPlayer anim = N(enemy, "Anim", new AnimationPlayer());
		anim.AddAnimation("shooting", 1, false, new(0, enemy, "set", "_isShooting", true), new(0.5, enemy, "_ShowShoot"),
			new(1, enemy, "_FinishShooting"), new(1, enemy, "set", "_isShooting", false));
		anim.AddAnimation("dead", 1, false);
		On(N(enemy, "Area", new Area3D()), "body_entered", enemy, "_OnAreaBodyEntered");
		E(enemy, "_label", N(enemy, "Label", new Label3D()), "_head", head, "_rayCast", N(head, "RayCast", new RayCast3D()),
			"_animationPlayer", anim, "_shootingMesh", N(enemy, "Beam", new MeshInstance3D()));
	}
	DamagingWall wall = N(enemyManager, "Wall", new DamagingWall { CanShoot = false, CantDie = true, Freeze = true, Position = new Vector3(0, 0, 8) }, "_damage", 2);
	N(wall, "CollisionShape3D", new CollisionShape3D());
	wall.Set("_labels", new Array<Label3D> { N(wall, "Label1", new Label3D()), N(wall, "Label2", new Label3D()) });
	On(N(wall, "Area", new Area3D()), "body_entered", wall, "_OnAreaBodyEntered");

	PhysycsBody crate = N(level, "Crate", new PhysycsBody { ProcessMode = Pausable, Position = new Vector3(8, 0, 0) });
	N(crate, "CollisionShape3D", new CollisionShape3D());
	foreach (string piece in new[] { "Piece1", "Piece2" })
		N(N(crate, piece, new RigidBody3D()), "CollisionShape3D", new CollisionShape3D());
	On(N(crate, "Area", new Area3D()), "body_entered", crate, "_OnAreaBodyEntered");
	N(level, "Music", new AudioStarter(), "_stream", levelMusic);
	return level;
}
level1.Build = () => Level(level2, true);
level2.Build = () => Level(null, false);

cutscene.Build = () =>
{
	Cutscene scene = N(null, "Cutscene", new Cutscene());
	AnimationPlayer anim = N(scene, "Anim", new AnimationPlayer { Autoplay = "play" });
	anim.AddAnimation("play", 5, false, new AnimationPlayer.Key(5, scene, "NextLevel"));
	N(scene, "Music", new AudioStarter(), "_stream", cutsceneMusic);
	return scene;
};

tree.ChangeSceneToPacked(menuScene);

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

string SceneText() => tree.CurrentScene == null ? "-" : $"{tree.CurrentScene.Name} {tree.CurrentScene.SceneFilePath}";
Node lastScene = null;
void Report()
{
	if (tree.CurrentScene == lastScene) return;
	lastScene = tree.CurrentScene;
	Console.WriteLine("scene " + SceneText());
}

Report();
string line;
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
				Input.ParseInputEvent(new InputEventMouseMotion { Relative = new Vector2(float.Parse(words[1]), float.Parse(words[2])) });
				break;
			case "emit":
				Find(words[1]).EmitSignal(words[2], words.Skip(3).Select(Value).ToArray());
				break;
			case "set":
				Find(words[1]).Set(words[2], Value(words[3]));
				break;
			case "get":
				Console.WriteLine(Find(words[1]).Get(words[2]) switch { null => "-", Node node => node.Name, Resource r => r.ResourcePath, object v => v });
				break;
			case "show":
				string buses = string.Join(" ", Enumerable.Range(0, AudioServer.BusCount).Select(i =>
					$"{AudioServer.GetBusName(i)}={AudioServer.GetBusVolumeDb(i)}dB{(AudioServer.IsBusMute(i) ? "(muted)" : "")}"));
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
		Console.WriteLine("error: " + (e.InnerException ?? e).Message);
	}
	Report();
}
if (tree.Quitting) Console.WriteLine("quit");
