// Stand-in for the Godot engine: windows, controls, 3D nodes, animations, tweens, audio and the
// display, held as plain values; no rendering, physics or sound.
using System;
using System.Collections.Generic;

namespace Godot
{
	public class Window : Node
	{
		private bool _visible = true;

		public bool Visible
		{
			get => _visible;
			set { if (_visible == value) return; _visible = value; EmitSignal("visibility_changed"); }
		}

		public void Show() => Visible = true;
		public void Hide() => Visible = false;
	}

	public class AcceptDialog : Window { public AcceptDialog() => Visible = false; }

	public class CanvasItem : Node
	{
		/// <summary>
		/// Changing Visible emits no visibility_changed here, unlike Godot's CanvasItem.
		/// </summary>
		public bool Visible { get; set; } = true;
		public void Show() => Visible = true;
		public void Hide() => Visible = false;
	}

	public class Control : CanvasItem { public Vector2 Scale { get; set; } = Vector2.One; }
	public class TextureButton : Control { }
	/// <summary>
	/// Setting ButtonPressed emits no toggled signal here; in Godot, setting button_pressed does.
	/// </summary>
	public class CheckButton : Control { public bool ButtonPressed { get; set; } }
	public class RichTextLabel : Control { public string Text { get; set; } = ""; }

	public class Range : Control
	{
		private double _value;

		public double Value
		{
			get => _value;
			// The value is neither clamped nor stepped here. Godot's Range keeps it within
			// MinValue and MaxValue, 0 to 100 by default, and rounds it to Step, so -10 would
			// become 0 there.
			set { if (_value == value) return; _value = value; EmitSignal("value_changed", value); }
		}
	}

	public class HSlider : Slider { }
	public class Slider : Range { }
	public class ProgressBar : Range { }

	public class Node3D : Node
	{
		public Vector3 Position { get; set; }
		public Vector3 RotationDegrees { get; set; }
		public Vector3 Scale { get; set; } = Vector3.One;
		public bool Visible { get; set; } = true;
		public void Hide() => Visible = false;

		// Translation only: the parent's global position plus the own one.
		public Vector3 GlobalPosition
		{
			get => _ParentGlobalPosition() + Position;
			set => Position = value - _ParentGlobalPosition();
		}

		private Vector3 _ParentGlobalPosition() => GetParentOrNull<Node3D>()?.GlobalPosition ?? Vector3.Zero;

		public Vector3 Rotation
		{
			get => RotationDegrees * (Mathf.Pi / 180);
			set => RotationDegrees = value * (180 / Mathf.Pi);
		}

		public void RotateX(float angle) => Rotation += new Vector3(angle, 0, 0);

		// Turns -Z toward the target: pitch, then yaw.
		public void LookAt(Vector3 target, Vector3? up = null)
		{
			Vector3 d = target - GlobalPosition;
			Rotation = new Vector3(MathF.Atan2(d.Y, MathF.Sqrt(d.X * d.X + d.Z * d.Z)), MathF.Atan2(-d.X, -d.Z), 0);
		}
	}

	public class CharacterBody3D : Node3D { }
	public class Area3D : Node3D { }
	public class MeshInstance3D : Node3D { }
	public class Camera3D : Node3D { public float Fov { get; set; } = 75; }
	public class CollisionShape3D : Node3D { public bool Disabled { get; set; } }

	public class RigidBody3D : Node3D
	{
		public bool Freeze { get; set; }
		public Vector3 LinearVelocity { get; set; }
		public void ApplyCentralImpulse(Vector3 impulse) => LinearVelocity += impulse;
	}

	public class Label3D : Node3D
	{
		public string Text { get; set; } = "";
		public int FontSize { get; set; } = 32;
		public Color Modulate { get; set; } = new(1, 1, 1);
	}

	// Physics is not run: the start sets what the ray hits, and the hit point is that body's position.
	public class RayCast3D : Node3D
	{
		public GodotObject Collider { get; set; }
		public bool IsColliding() => Collider != null;
		public GodotObject GetCollider() => Collider;
		public Vector3 GetCollisionPoint() => ((Node3D)Collider).GlobalPosition;
	}

	// Animations are a length and keyed calls (a property key calls "set"), fired as time passes.
	public class AnimationPlayer : Node
	{
		public record Key(double Time, GodotObject Target, string Method, params object[] Args);
		private readonly Dictionary<string, (double Length, bool Loop, Key[] Keys)> _animations = new();
		private double _position;
		public string Autoplay { get; set; } = "";
		public string AssignedAnimation { get; set; } = "";
		public string CurrentAnimation { get; private set; } = "";

		public void AddAnimation(string name, double length, bool loop, params Key[] keys) => _animations[name] = (length, loop, keys);
		public bool IsPlaying() => CurrentAnimation != "";
		public override void _Ready() { if (Autoplay != "") Play(Autoplay); }

		public void Play(string name = "", double customBlend = -1, float customSpeed = 1, bool fromEnd = false)
		{
			name = string.IsNullOrEmpty(name) ? AssignedAnimation : name;
			if (name == CurrentAnimation) return;
			CurrentAnimation = AssignedAnimation = name;
			_position = 0;
		}

		public void Stop(bool keepState = false)
		{
			CurrentAnimation = "";
			_position = 0;
		}

		public override void _Process(double delta)
		{
			if (!IsPlaying()) return;
			(double length, bool loop, Key[] keys) = _animations[CurrentAnimation];
			double from = _position, to = _position += delta;
			foreach (Key key in keys)
				if (key.Time >= from && (key.Time < to || (to >= length && key.Time <= length)))
					key.Target.Call(key.Method, key.Args);
			if (to < length) return;
			if (loop) _position -= length;
			else Stop();
		}
	}

	// Each step sets its property when its time is up, one step after another.
	public class Tween : GodotObject
	{
		private readonly Node _node;
		private readonly Queue<(GodotObject Target, string Property, object Value, double Duration)> _steps = new();
		private double _time;
		internal Tween(Node node) => _node = node;

		public void TweenProperty(GodotObject @object, string property, object finalVal, double duration) =>
			_steps.Enqueue((@object, property, finalVal, duration));

		internal bool Advance(double delta)
		{
			if (!_node.IsInsideTree()) return false;
			if (!_node.CanProcess()) return true;
			for (_time += delta; _steps.Count > 0 && _time >= _steps.Peek().Duration; )
			{
				var step = _steps.Dequeue();
				_time -= step.Duration;
				// The property jumps to its final value when the step's time runs out, whereas
				// Godot interpolates it across the duration.
				step.Target.Set(step.Property, step.Value);
			}
			return _steps.Count > 0;
		}
	}

	// A silent placeholder: a resource path and a length in seconds.
	public class AudioStream : Resource { public double Length { get; set; } = 1; }

	public class AudioStreamPlayer : Node
	{
		private double _position;
		public AudioStream Stream { get; set; }
		public bool Playing { get; private set; }
		public bool IsPlaying() => Playing;
		public float GetPlaybackPosition() => (float)_position;

		public void Play(float fromPosition = 0)
		{
			_position = fromPosition;
			Playing = Stream != null;
		}

		public void Stop()
		{
			Playing = false;
			_position = 0;
		}

		public override void _Process(double delta)
		{
			if (Playing && (_position += delta) >= Stream.Length) Stop();
		}
	}

	public static class AudioServer
	{
		private class Bus { public string Name = "New Bus"; public float VolumeDb; public bool Mute; }
		private static readonly List<Bus> _buses = new() { new Bus { Name = "Master" } };
		public static int BusCount => _buses.Count;
		/// <summary>
		/// atPosition is ignored and the bus is always appended; Godot inserts it at that position.
		/// </summary>
		public static void AddBus(int atPosition = -1) => _buses.Add(new Bus());
		public static void SetBusName(int busIdx, string name) => _buses[busIdx].Name = name;
		public static string GetBusName(int busIdx) => _buses[busIdx].Name;
		public static int GetBusIndex(string busName) => _buses.FindIndex(b => b.Name == busName);
		public static float GetBusVolumeDb(int busIdx) => _buses[busIdx].VolumeDb;
		public static void SetBusVolumeDb(int busIdx, float volumeDb) => _buses[busIdx].VolumeDb = volumeDb;
		public static bool IsBusMute(int busIdx) => _buses[busIdx].Mute;
		public static void SetBusMute(int busIdx, bool enable) => _buses[busIdx].Mute = enable;
	}

	public static class DisplayServer
	{
		public enum WindowMode { Windowed, Minimized, Maximized, Fullscreen, ExclusiveFullscreen }
		public enum VSyncMode { Disabled, Enabled, Adaptive, Mailbox }
		private static WindowMode _mode;
		private static VSyncMode _vsync = VSyncMode.Enabled;
		public static WindowMode WindowGetMode(int windowId = 0) => _mode;
		public static void WindowSetMode(WindowMode mode, int windowId = 0) => _mode = mode;
		public static VSyncMode WindowGetVsyncMode(int windowId = 0) => _vsync;
		public static void WindowSetVsyncMode(VSyncMode vsyncMode, int windowId = 0) => _vsync = vsyncMode;
	}
}
