/*
 * Runs the built Example program as a child process and checks what it prints. Each test writes
 * semicolon-separated commands to the program's input and reads all of its output. Run checks that
 * the first line is the menu scene and returns the rest joined by ';'. InLevel also starts level 1
 * and strips that scene line, so assertions read get and show results, errors, game prints and
 * scene lines in command order. One test instead builds a SceneTree inside the test process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Godot;
using Xunit;

// Each test plays the game through the start (example/), in a process of its own.
public class GameTests
{
	/// <summary>
	/// The scene change happens during the frame after the press, so the one wait makes level 1's
	/// scene line appear.
	/// </summary>
	private const string Level = "emit Menu/StartButton pressed;wait 1;";

	// Runs the start with the commands (split at ';'); returns its lines after the menu came up, joined by ';'.
	private static string Run(string commands)
	{
		ProcessStartInfo info = new("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll"))
		{ RedirectStandardInput = true, RedirectStandardOutput = true };
		using Process process = Process.Start(info);
		// The trailing newline lets the last command be read. Closing input makes ReadLine return
		// null, which ends the program's loop.
		process.StandardInput.Write(commands.Replace(';', '\n') + "\n");
		process.StandardInput.Close();
		// TrimEnd drops the final newline, so the split yields no empty last entry.
		string[] lines = process.StandardOutput.ReadToEnd().TrimEnd().Split('\n');
		process.WaitForExit();
		// Report prints the menu before any command runs, so this line comes first in every run.
		Assert.Equal("scene Menu res://ui/menu/menu.tscn", lines[0]);
		return string.Join(";", lines.Skip(1));
	}

	// Starts level 1 from the menu, then runs the commands there.
	private static string InLevel(string commands)
	{
		string output = Run(Level + commands);
		Assert.StartsWith("scene Level res://levels/level1.tscn;", output);
		// Removes everything up to the first ';', which is the level 1 scene line just checked.
		return output.Substring(output.IndexOf(';') + 1);
	}

	[Fact]
	public void MainMenuOpensWindowsAndQuits()
	{
		string output = Run("show;emit Menu/AboutButton pressed;get Menu/AboutWindow Visible;" +
			"emit Menu/SettingsButton pressed;get SettingsDialog Visible;emit Menu/ExitButton pressed;show");
		Assert.Contains("mouse=Visible", output);
		// The trailing show never runs: the exit button makes the game quit, the loop stops and
		// "quit" is printed instead.
		Assert.EndsWith(";True;True;quit", output);
	}

	[Fact]
	public void SceneChangeStopsMusicAndShowsLoadingUntilTheNextFrame()
	{
		string output = Run("emit Menu/StartButton pressed;show;get SceneManager/LoadingScreen Visible;wait 1;" +
			"get SceneManager/LoadingScreen Visible;get SceneManager/LoadingScreen/ProgressBar Value;get Menu Name;" +
			"action ui_pause;wait 1;emit Level/Finish body_entered Level/Player;show");
		// The sequence is: show reports no music, the loading screen is visible, wait 1 switches
		// to level 1, then the loading screen is hidden, the progress bar reads 0 and the menu
		// node is gone.
		Assert.Contains("music=-;True;scene Level res://levels/level1.tscn;False;0;error: no node Menu;", output);
		Assert.Contains("paused=False", output.Split(';').Last());
	}

	[Fact]
	public void SceneThatCannotLoadPrintsErr()
	{
		// The unregistered path becomes a PackedScene without a Build. The game prints "ERR" and
		// the tree is left with no current scene.
		Assert.Equal("ChangeSceneToPacked: no scene given;ERR;scene -",
			Run("set Menu _gameScene res://levels/missing.tscn;emit Menu/StartButton pressed;wait 1"));
	}

	[Fact]
	public void MusicGoesOnWhenTheSameStreamStartsAgain()
	{
		// Starting a scene brings its music into the autoload player; the first show catches the
		// menu music at 0.00 s.
		string output = Run("show;" + Level + "wait 60;emit Level/PauseMenu/RestartButton pressed;wait 1;show");
		Assert.Contains("music=res://music/menu.ogg@0.00s", output);
		// The music kept running across the restart. Counted from the frame level 1 appeared, that
		// is 60 + 1 frames of 1/60 s, about 1.0167 s, which prints as 1.02 s.
		Assert.EndsWith("scene Level res://levels/level1.tscn;scene Level res://levels/level1.tscn;" +
			"scene=Level res://levels/level1.tscn paused=False mouse=Captured window=Windowed vsync=Enabled " +
			"Master=0dB Music=0dB SFX=0dB music=res://music/level.ogg@1.02s", output);
	}

	[Fact]
	public void SceneWithoutStreamLeavesTheMusicPlaying()
	{
		// The SceneTree constructor makes this tree the static instance that GetTree returns, so
		// nodes added here use it.
		SceneTree tree = new();
		GlobalAudioPlayer audio = new() { Name = "GlobalAudioPlayer" };
		tree.Root.AddChild(audio);
		audio.PlayStream(new AudioStream());
		tree.Root.AddChild(new AudioStarter());
		Assert.True(audio.Playing);
	}

	[Fact]
	public void HoverSoundIsNotRestartedWhilePlaying()
	{
		const string hover = "emit Menu/StartButton mouse_entered;get Menu/StartButton/Hover Playing;";
		// The hover stream is 0.3 s, or 18 frames. After 10 frames it still plays, so the second
		// mouse_entered must not restart it. After 10 more, 20 frames in total, it has stopped, so
		// the second line reads True but the third reads False. A restart would have kept it
		// playing.
		Assert.Equal("True;True;False;True", Run(hover + "wait 10;" + hover + "wait 10;get Menu/StartButton/Hover Playing;" + hover));
	}

	[Fact]
	public void SettingsSetBusesWindowAndSensitivityAndAreReadAgainWhenShown()
	{
		string output = Run("set SettingsDialog/Master Value -10;set SettingsDialog/Music Value -30;set SettingsDialog/SFX Value -5;" +
			"get SettingsDialog/Sample Playing;set SettingsDialog/MouseSense Value 0.5;get SettingsDialog MouseSensivity;" +
			"emit SettingsDialog/Fullscreen toggled true;emit SettingsDialog/Vsync toggled false;show;" +
			"set SettingsDialog MouseSensivity 0.25;set SettingsDialog/Fullscreen ButtonPressed false;emit Menu/SettingsButton pressed;" +
			"get SettingsDialog/MouseSense Value;get SettingsDialog/Fullscreen ButtonPressed");
		// Moving a volume slider plays the sample, and the sensitivity slider's 0.5 reaches the
		// dialog's MouseSensivity.
		Assert.StartsWith("True;0.5;", output);
		Assert.Contains("window=Fullscreen vsync=Disabled Master=-10dB Music=-30dB(muted) SFX=-5dB", output);
		// Values changed while the dialog was hidden are read again when it is shown: the slider
		// takes 0.25, and Fullscreen is on again from the window mode.
		Assert.EndsWith(";0.25;True", output);
	}

	[Fact]
	public void PauseToggles_ContinueDropsTheNextClick_SettingsApplyOnResume()
	{
		string[] output = InLevel("action ui_pause;wait 1;get Level/PauseMenu Visible;show;action ui_pause;wait 1;show;" +
			"action ui_pause;wait 1;emit Level/PauseMenu/SettingsButton pressed;set SettingsDialog/MouseSense Value 0.5;" +
			"get Level/Player MouseSensivity;emit Level/PauseMenu/ContinueButton pressed;get Level/Player MouseSensivity;" +
			"set Level/Player/CameraNode/AttackRay Collider Level/EnemyManager/Enemy2;action ui_lmb;wait 2;get Level/Player GlobalPosition;" +
			"action ui_lmb;wait 2;get Level/Player GlobalPosition").Split(';');
		Assert.Equal("True", output[0]);
		Assert.Contains("paused=True mouse=Visible", output[1]);
		Assert.Contains("paused=False mouse=Captured", output[2]);
		// The sensitivity is 0.2 before Continue and 0.5 after it. The first click after Continue
		// is dropped, leaving the player at the origin; the second one moves it.
		Assert.Equal(new[] { "0.2", "0.5", "(0, 0, 0)", "(0, 0, -0.13333334)" }, output[3..]);
	}

	[Fact]
	public void RestartReloadsAndMenuAsksFirst()
	{
		// ui_restart and the restart button each reload level 1, giving a new scene line and the
		// points reset to 1. The menu button opens the confirmation first, and only confirming
		// leads back to the menu.
		Assert.Equal("2;scene Level res://levels/level1.tscn;1;scene Level res://levels/level1.tscn;True;scene Menu res://ui/menu/menu.tscn",
			InLevel("emit Level/EnemyManager/Enemy1/Area body_entered Level/Player;get Level/Player Points;" +
			"action ui_restart;wait 1;get Level/Player Points;emit Level/PauseMenu/RestartButton pressed;" +
			"action ui_pause;wait 1;emit Level/PauseMenu/MenuButton pressed;get Level/ExitConfirm Visible;emit Level/ExitConfirm confirmed;wait 1"));
	}

	[Fact]
	public void DebugKeyGoesToTheNextLevelOnlyWhereDebugIsOn()
	{
		// In level 1 (debug on), the key moves to level 2; in level 2 (debug off), the second
		// press changes nothing, so the output ends on level 2.
		Assert.EndsWith("scene Level res://levels/level2.tscn", Run(Level + "action ui_next_level;wait 1;action ui_next_level;wait 2"));
	}

	[Fact]
	public void PlayerLooksAimsDashesAndDies()
	{
		string output = InLevel("mouse 100 1000;action ui_lmb;wait 1;get Level/Player/CameraNode RotationDegrees;get Level/Player RotationDegrees;" +
			"get Level/Player GlobalPosition;get Level/Player/Aim Visible;set Level/Player/CameraNode/AttackRay Collider Level/EnemyManager/Enemy2;" +
			"action ui_lmb;wait 10;mouse 0 -100;wait 1;get Level/Player/CameraNode RotationDegrees;get Level/Player/Aim Visible;" +
			"get Level/Player/CameraAnim CurrentAnimation;get Level/Player/CameraNode/Camera Fov;wait 60;get Level/Player GlobalPosition;" +
			"get Level/Player/CameraAnim CurrentAnimation;get Level/Player/CameraNode/Camera Fov;wait 60;get Level/Player/PointsLabel Scale;" +
			"emit Level/EnemyManager/Wall/Area body_entered Level/Player;get Level/Player/FxAnim CurrentAnimation;get Level/Player/PointsLabel Text;" +
			"wait 1;get Level/Player/DeathScreen Visible;wait 1;get Level/Player/DeathScreen Visible;wait 6;get Level/Player/PointsLabel Scale");
		// The expected values cover, in order, the look rotations after a large mouse move, the
		// aim and camera state while dashing, the position after the dash, and the wall's damage.
		// That damage plays "damage", shows 0 points in the label and brings up the death screen
		// one frame later.
		Assert.Equal("(-80, 0, 0);(0, -110, 0);(0, 0, 0);False;(-80, 0, 0);True;run;98.59216;" +
			"(0, 0, -7.599998);;75.7919;(1, 1);damage;[wave amp=25 freq=8][rainbow freq=.1 sat=.8 val=.8 speed=.2]\t↯ 0[/rainbow][/wave];" +
			"False;True;(1.5, 1.5)", output);
	}

	[Fact]
	public void EnemyShowsPointsTracksThePlayerAndShoots()
	{
		// Enemy1's 0 points take the first gradient colour, white. Enemy3's 5 points lie past the
		// last index, 3, yet show red, the last colour. The head at (-4,1.5,-8) looks at the
		// player at (0,0,0): d = (4,-1.5,8), so the pitch is atan2(-1.5, 8.944) = -9.52° and the
		// yaw atan2(-4,-8) = -153.43°.
		Assert.Equal("0;Color { R = 1, G = 1, B = 1, A = 1 };5;Color { R = 1, G = 0, B = 0, A = 1 };48;(-9.520202, -153.43495, 0);True;0",
			InLevel("get Level/EnemyManager/Enemy1/Label Text;get Level/EnemyManager/Enemy1/Label Modulate;get Level/EnemyManager/Enemy3/Label Text;" +
			"get Level/EnemyManager/Enemy3/Label Modulate;get Level/EnemyManager/Enemy1/Label FontSize;wait 1;get Level/EnemyManager/Enemy1/Head RotationDegrees;" +
			"set Level/EnemyManager/Enemy1/Head/RayCast Collider Level/Player;wait 31;get Level/EnemyManager/Enemy1/Beam Visible;wait 30;get Level/Player Points"));
	}

	[Fact]
	public void ShotMissesWhenThePlayerLeftTheRay_LandsWithNoBeam()
	{
		// Clearing the ray before the shot lands leaves the player at 1 point. Enemy2 without a
		// beam mesh prints its message but still lands its shot, taking the player to 0.
		Assert.Equal("1;Cylinder MeshInstance3D is not assigned!;0", InLevel("set Level/EnemyManager/Enemy1/Head/RayCast Collider Level/Player;wait 31;" +
			"set Level/EnemyManager/Enemy1/Head/RayCast Collider -;wait 40;get Level/Player Points;set Level/EnemyManager/Enemy2 _shootingMesh -;" +
			"set Level/EnemyManager/Enemy2/Head/RayCast Collider Level/Player;wait 61;get Level/Player Points"));
	}

	[Fact]
	public void TouchRules_HigherGainsEqualLosesLowerDropsToZero()
	{
		// With the player at 1, 2 and 4 points, touching enemies worth 0, 2 and 5 gives 2, then 1,
		// then 0 points.
		Assert.Equal("2;impact;1;0", InLevel("emit Level/EnemyManager/Enemy1/Area body_entered Level/Player;get Level/Player Points;" +
			"get Level/Player/FxAnim CurrentAnimation;set Level/Player Points 2;emit Level/EnemyManager/Enemy2/Area body_entered Level/Player;" +
			"get Level/Player Points;set Level/Player Points 4;emit Level/EnemyManager/Enemy3/Area body_entered Level/Player;get Level/Player Points"));
	}

	[Fact]
	public void TouchedEnemyFallsApartAndLeavesTheCount()
	{
		string output = InLevel("emit Level/EnemyManager/Enemy1/Area body_entered Level/Crate;get Level/EnemyManager/Enemy1 Dead;" +
			"emit Level/EnemyManager/Enemy1/Area body_entered Level/Player;get Level/EnemyManager/Enemy1/Head Freeze;" +
			"get Level/EnemyManager/Enemy1/Head LinearVelocity;get Level/EnemyManager/Enemy1/Label Visible;wait 1;" +
			"get Level/EnemyManager/Enemy1/Head/CollisionShape3D Disabled;get Level/EnemyManager/Enemy1/CollisionShape3D Disabled;get Level/EnemyManager/TargetsLabel Text");
		// Touched by the crate, the enemy stays alive. Touched by the player, its head unfreezes
		// with velocity (4.472136, 2, 8.944272). That equals 10 times the unit vector from the
		// enemy at (-4,0,-8) to the origin, plus the manager's _deadModifier (0,2,0).
		Assert.StartsWith("False;False;(4.472136, 2, 8.944272);False;False;True;", output);
		// The counter drops to 2 of the 3 enemies once one dies.
		Assert.Contains("Целей осталось: 2 из 3", output);
	}

	[Fact]
	public void EnemyPastItsDieDistanceGivesAPoint()
	{
		// Enemy3 starts at (4,0,-8): moving it 9 units along z leaves it alive, 10 units kills it,
		// raising the player from 1 to 2 points.
		Assert.Equal("False;True;2;dead", InLevel("set Level/EnemyManager/Enemy3 GlobalPosition 4,0,1;wait 1;get Level/EnemyManager/Enemy3 Dead;" +
			"set Level/EnemyManager/Enemy3 GlobalPosition 4,0,2;wait 1;get Level/EnemyManager/Enemy3 Dead;get Level/Player Points;get Level/EnemyManager/Enemy3/Anim CurrentAnimation"));
	}

	[Fact]
	public void DamagingWallCostsItsDamageAndStays()
	{
		string output = InLevel("get Level/EnemyManager/Wall/Label1 Text;get Level/EnemyManager/Wall/Label2 Text;set Level/Player Points 3;" +
			"emit Level/EnemyManager/Wall/Area body_entered Level/Player;wait 1;get Level/Player Points;get Level/EnemyManager/Wall Dead;get Level/EnemyManager/TargetsLabel Text;" +
			"set Level/EnemyManager/Wall Freeze false;set Level/EnemyManager/Wall GlobalPosition 0,0,20;wait 1");
		// Both wall labels show the damage. Then 3 points minus 2 leaves 1, the wall stays alive,
		// and the counter still reads 3 of 3.
		Assert.StartsWith("-2↯;-2↯;1;False;", output);
		Assert.Contains("Целей осталось: 3 из 3", output);
		// Moving the unfrozen wall far away must not make any command or frame fail.
		Assert.DoesNotContain("error", output);
	}

	[Fact]
	public void CrateFallsApartOnce()
	{
		// The player's touch freezes the crate, frees both pieces and enables their collisions,
		// and gives the pieces (-10,0,0). A second touch adds nothing.
		Assert.Equal("True;False;False;(-10, 0, 0);(-10, 0, 0)", InLevel("emit Level/Crate/Area body_entered Level/Player;wait 1;get Level/Crate Freeze;" +
			"get Level/Crate/Piece1 Freeze;get Level/Crate/Piece2/CollisionShape3D Disabled;get Level/Crate/Piece1 LinearVelocity;" +
			"emit Level/Crate/Area body_entered Level/Player;get Level/Crate/Piece1 LinearVelocity"));
	}

	[Fact]
	public void WholePlayThroughBothLevelsAndTheCutsceneBackToTheMenu()
	{
		// Kills Enemy1 and Enemy2 by touch. Enemy3 is moved 24 units from its start, past the 10
		// that killed it before. Two frames later, the finish and the level report done.
		const string clear = "emit Level/EnemyManager/Enemy1/Area body_entered Level/Player;emit Level/EnemyManager/Enemy2/Area body_entered Level/Player;" +
			"set Level/EnemyManager/Enemy3 GlobalPosition 20,0,-8;wait 2;get Level/Finish Openned;get Level/Player LevelComplete;";
		string output = InLevel("get Level/Player LevelComplete;" + clear + "get Level/Finish/Anim CurrentAnimation;get Level/EnemyManager/TargetsLabel Text;" +
			"emit Level/Finish body_entered Level/Crate;wait 1;emit Level/Finish body_entered Level/Player;wait 1;" + clear +
			"emit Level/Finish body_entered Level/Player;wait 1;wait 300;show;wait 2");
		Assert.Contains("False;True;True;open;", output);
		Assert.Contains("Целей осталось: 0 из 3", output);
		// In level 1, the crate at the finish changes nothing and the player leads to level 2.
		// Clearing level 2 and reaching its finish starts the cutscene.
		Assert.Contains("[/wave];scene Level res://levels/level2.tscn;True;True;scene Cutscene res://levels/cutscene.tscn;" +
			"scene=Cutscene res://levels/cutscene.tscn", output);
		// 300 frames of 1/60 s make the cutscene's 5 s, shown at 5.00 s. Leaving it gives one
		// frame with no scene, then the menu.
		Assert.EndsWith("music=res://music/cutscene.ogg@5.00s;scene -;scene Menu res://ui/menu/menu.tscn", output);
	}
}
