using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Godot;
using Xunit;

// Each test plays the game through the start (example/), in a process of its own.
public class GameTests
{
	private const string Level = "emit Menu/StartButton pressed;wait 1;";
	private const string Enemies = "Level/EnemyManager/";

	// Runs the start with the commands (split at ';'); returns its lines after the menu came up, joined by ';'.
	private static string Run(string commands)
	{
		ProcessStartInfo info = new("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll"))
		{ RedirectStandardInput = true, RedirectStandardOutput = true };
		using Process process = Process.Start(info);
		process.StandardInput.Write(commands.Replace(';', '\n') + "\n");
		process.StandardInput.Close();
		string[] lines = process.StandardOutput.ReadToEnd().TrimEnd().Split('\n');
		process.WaitForExit();
		Assert.Equal("scene Menu res://ui/menu/menu.tscn", lines[0]);
		return string.Join(";", lines.Skip(1));
	}

	[Fact]
	public void MainMenuOpensWindowsAndQuits()
	{
		string output = Run("show;emit Menu/AboutButton pressed;get Menu/AboutWindow Visible;" +
			"emit Menu/SettingsButton pressed;get SettingsDialog Visible;emit Menu/ExitButton pressed;show");
		Assert.Contains("mouse=Visible", output);
		Assert.EndsWith(";True;True;quit", output);
	}

	[Fact]
	public void SceneChangeStopsMusicAndShowsLoadingUntilTheNextFrame()
	{
		string output = Run("emit Menu/StartButton pressed;show;get SceneManager/LoadingScreen Visible;wait 1;" +
			"get SceneManager/LoadingScreen Visible;get SceneManager/LoadingScreen/ProgressBar Value;get Menu Name;" +
			"action ui_pause;wait 1;emit Level/Finish body_entered Level/Player;show");
		Assert.Contains("music=-;True;scene Level res://levels/level1.tscn;False;0;error: no node Menu;", output);
		Assert.Contains("paused=False", output.Split(';').Last());
	}

	[Fact]
	public void SceneThatCannotLoadPrintsErr()
	{
		Assert.Equal("ChangeSceneToPacked: no scene given;ERR;scene -",
			Run("set Menu _gameScene res://levels/missing.tscn;emit Menu/StartButton pressed;wait 1"));
	}

	[Fact]
	public void MusicGoesOnWhenTheSameStreamStartsAgain()
	{
		string output = Run("show;" + Level + "wait 60;emit Level/PauseMenu/RestartButton pressed;wait 1;show");
		Assert.Contains("music=res://music/menu.ogg@0.00s", output);
		Assert.EndsWith("scene Level res://levels/level1.tscn;scene Level res://levels/level1.tscn;" +
			"scene=Level res://levels/level1.tscn paused=False mouse=Captured window=Windowed vsync=Enabled " +
			"Master=0dB Music=0dB SFX=0dB music=res://music/level.ogg@1.02s", output);
	}

	[Fact]
	public void SceneWithoutStreamLeavesTheMusicPlaying()
	{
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
		Assert.StartsWith("True;0.5;", output);
		Assert.Contains("window=Fullscreen vsync=Disabled Master=-10dB Music=-30dB(muted) SFX=-5dB", output);
		Assert.EndsWith(";0.25;True", output);
	}

	[Fact]
	public void PauseToggles_ContinueDropsTheNextClick_SettingsApplyOnResume()
	{
		string[] output = Run(Level + "action ui_pause;wait 1;get Level/PauseMenu Visible;show;action ui_pause;wait 1;show;" +
			"action ui_pause;wait 1;emit Level/PauseMenu/SettingsButton pressed;set SettingsDialog/MouseSense Value 0.5;" +
			"get Level/Player MouseSensivity;emit Level/PauseMenu/ContinueButton pressed;get Level/Player MouseSensivity;" +
			"set Level/Player/CameraNode/AttackRay Collider Level/EnemyManager/Enemy2;action ui_lmb;wait 2;get Level/Player GlobalPosition;" +
			"action ui_lmb;wait 2;get Level/Player GlobalPosition").Split(';');
		Assert.Equal("True", output[1]);
		Assert.Contains("paused=True mouse=Visible", output[2]);
		Assert.Contains("paused=False mouse=Captured", output[3]);
		Assert.Equal(new[] { "0.2", "0.5", "(0, 0, 0)", "(0, 0, -0.13333334)" }, output[4..]);
	}

	[Fact]
	public void RestartReloadsAndMenuAsksFirst()
	{
		Assert.Equal("2;scene Level res://levels/level1.tscn;1;scene Level res://levels/level1.tscn;True;scene Menu res://ui/menu/menu.tscn",
			string.Join(";", Run(Level + "emit Level/EnemyManager/Enemy1/Area body_entered Level/Player;get Level/Player Points;" +
			"action ui_restart;wait 1;get Level/Player Points;emit Level/PauseMenu/RestartButton pressed;" +
			"action ui_pause;wait 1;emit Level/PauseMenu/MenuButton pressed;get Level/ExitConfirm Visible;emit Level/ExitConfirm confirmed;wait 1")
			.Split(';').Skip(1)));
	}

	[Fact]
	public void DebugKeyGoesToTheNextLevelOnlyWhereDebugIsOn()
	{
		Assert.EndsWith("scene Level res://levels/level2.tscn", Run(Level + "action ui_next_level;wait 1;action ui_next_level;wait 2"));
	}

	[Fact]
	public void PlayerLooksAimsDashesAndDies()
	{
		string output = Run(Level + "mouse 100 1000;action ui_lmb;wait 1;get Level/Player/CameraNode RotationDegrees;get Level/Player RotationDegrees;" +
			"get Level/Player GlobalPosition;get Level/Player/Aim Visible;set Level/Player/CameraNode/AttackRay Collider Level/EnemyManager/Enemy2;" +
			"action ui_lmb;wait 10;mouse 0 -100;wait 1;get Level/Player/CameraNode RotationDegrees;get Level/Player/Aim Visible;" +
			"get Level/Player/CameraAnim CurrentAnimation;get Level/Player/CameraNode/Camera Fov;wait 60;get Level/Player GlobalPosition;" +
			"get Level/Player/CameraAnim CurrentAnimation;get Level/Player/CameraNode/Camera Fov;wait 60;get Level/Player/PointsLabel Scale;" +
			"emit Level/EnemyManager/Wall/Area body_entered Level/Player;get Level/Player/FxAnim CurrentAnimation;get Level/Player/PointsLabel Text;" +
			"wait 1;get Level/Player/DeathScreen Visible;wait 1;get Level/Player/DeathScreen Visible;wait 6;get Level/Player/PointsLabel Scale");
		Assert.Equal("scene Level res://levels/level1.tscn;(-80, 0, 0);(0, -110, 0);(0, 0, 0);False;(-80, 0, 0);True;run;98.59216;" +
			"(0, 0, -7.599998);;75.7919;(1, 1);damage;[wave amp=25 freq=8][rainbow freq=.1 sat=.8 val=.8 speed=.2]\t↯ 0[/rainbow][/wave];" +
			"False;True;(1.5, 1.5)", output);
	}
}
