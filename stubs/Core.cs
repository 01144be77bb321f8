// Stand-in for the Godot engine, which cannot be had here: objects reached by name, signals, the
// node tree, frames, pausing, input and resources, as far as src/ and the start (example/) call them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Godot.Collections;

namespace Godot
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class ExportAttribute : Attribute { }

	public record struct Callable(GodotObject Target, string Method);

	public class GodotObject
	{
		internal static readonly List<Action> Deferred = new();
		private readonly Dictionary<string, List<Callable>> _connections = new();

		// The exact name first ("_isShooting"), then the engine's snake_case name ("global_position").
		private MemberInfo _Member(string name)
		{
			string pascal = string.Concat(name.Split('_').Select(p => p.Length > 0 ? char.ToUpper(p[0]) + p[1..] : ""));
			foreach (string n in new[] { name, pascal })
				for (Type t = GetType(); t != null; t = t.BaseType)
				{
					MemberInfo member = t.GetMember(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault();
					if (member != null) return member;
				}
			throw new ArgumentException($"{GetType().Name} has no member {name}");
		}

		private static object _To(object value, Type type) =>
			value == null || type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);

		public void Set(string property, object value)
		{
			switch (_Member(property))
			{
				case FieldInfo field: field.SetValue(this, _To(value, field.FieldType)); break;
				case PropertyInfo prop: prop.SetValue(this, _To(value, prop.PropertyType)); break;
			}
		}

		public object Get(string property) => _Member(property) switch
		{
			FieldInfo field => field.GetValue(this),
			PropertyInfo prop => prop.GetValue(this),
			_ => null,
		};

		public void SetDeferred(string property, object value) => Deferred.Add(() => Set(property, value));

		public object Call(string method, params object[] args)
		{
			MethodInfo info = (MethodInfo)_Member(method);
			return info.Invoke(this, info.GetParameters().Select((p, i) => i < args.Length ? _To(args[i], p.ParameterType) : p.DefaultValue).ToArray());
		}

		public void Connect(string signal, Callable callable)
		{
			if (!_connections.TryGetValue(signal, out List<Callable> list)) _connections[signal] = list = new();
			// The same target and method can be connected twice here and then run twice per emit.
			// Godot refuses a duplicate connection with an error.
			list.Add(callable);
		}

		public void EmitSignal(string signal, params object[] args)
		{
			foreach (Callable callable in _connections.GetValueOrDefault(signal)?.ToList() ?? new())
				callable.Target.Call(callable.Method, args);
		}
	}

	public static class GD
	{
		public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
		/// <summary>
		/// This writes to standard output, whereas Godot's PrintErr writes to standard error.
		/// </summary>
		public static void PrintErr(params object[] what) => Console.WriteLine(string.Concat(what));
	}

	public class Node : GodotObject
	{
		public enum ProcessModeEnum { Inherit, Pausable, WhenPaused, Always, Disabled }
		public string Name { get; set; } = "";
		public string SceneFilePath { get; set; } = "";
		public ProcessModeEnum ProcessMode { get; set; }
		private readonly List<Node> _children = new();
		private Node _parent;
		private bool _inside, _readied;

		public virtual void _Ready() { }
		public virtual void _Process(double delta) { }
		public virtual void _Input(InputEvent @event) { }

		internal IEnumerable<Node> All() => _children.SelectMany(c => c.All()).Prepend(this);

		// Entering the tree: the whole branch is inside first, then _Ready runs once, children first.
		public void AddChild(Node node)
		{
			node._parent = this;
			// Nothing checks whether the node already has a parent, which Godot reports as an
			// error.
			_children.Add(node);
			if (!_inside) return;
			foreach (Node n in node.All()) n._inside = true;
			node._ReadyBranch();
		}

		private void _ReadyBranch()
		{
			foreach (Node child in _children.ToList()) child._ReadyBranch();
			if (!_readied) { _readied = true; _Ready(); }
		}

		internal void _EnterAsRoot() => _inside = true;

		public void RemoveChild(Node node)
		{
			_children.Remove(node);
			node._parent = null;
			foreach (Node n in node.All()) n._inside = false;
		}

		public bool IsInsideTree() => _inside;
		public SceneTree GetTree() => SceneTree.Instance;
		public void QueueFree() => GetTree().FreeQueue.Add(this);
		public T GetParentOrNull<T>() where T : class => _parent as T;

		public T GetNodeOrNull<T>(string path) where T : class
		{
			Node node = this;
			// Only plain child names split at '/' are followed. Godot's "..", absolute "/root/..."
			// paths and %unique names are not understood here.
			foreach (string name in path.Split('/')) node = node?._children.Find(c => c.Name == name);
			return node as T;
		}

		public Array<Node> GetChildren()
		{
			Array<Node> children = new();
			children.AddRange(_children);
			return children;
		}

		public Tween CreateTween()
		{
			Tween tween = new(this);
			GetTree().Tweens.Add(tween);
			return tween;
		}

		public bool CanProcess()
		{
			Node node = this;
			while (node.ProcessMode == ProcessModeEnum.Inherit && node._parent != null) node = node._parent;
			ProcessModeEnum mode = node.ProcessMode;
			return mode == ProcessModeEnum.Always || (GetTree().Paused ? mode == ProcessModeEnum.WhenPaused : mode < ProcessModeEnum.WhenPaused);
		}
	}

	public class SceneTree : GodotObject
	{
		internal static SceneTree Instance;
		internal readonly List<Tween> Tweens = new();
		internal readonly List<Node> FreeQueue = new();
		public Window Root { get; } = new() { Name = "root" };
		public Node CurrentScene { get; set; }
		public bool Paused { get; set; }
		public bool Quitting { get; private set; }

		public SceneTree()
		{
			Instance = this;
			Root._EnterAsRoot();
		}

		public void Quit(int exitCode = 0) => Quitting = true;

		public void ChangeSceneToPacked(PackedScene packedScene)
		{
			if (packedScene == null) { GD.PrintErr("ChangeSceneToPacked: no scene given"); return; }
			if (CurrentScene != null) _Free(CurrentScene);
			CurrentScene = packedScene.Instantiate();
			Root.AddChild(CurrentScene);
		}

		public void ReloadCurrentScene() => ChangeSceneToPacked(ResourceLoader.Load<PackedScene>(CurrentScene.SceneFilePath));

		private void _Free(Node node)
		{
			// The old scene is only detached and keeps its nodes and state; Godot frees it.
			node.GetParentOrNull<Node>()?.RemoveChild(node);
			if (node == CurrentScene) CurrentScene = null;
		}

		// One frame of the engine's main loop: input events, then _Process (animations and sounds
		// advance in theirs), tweens, deferred sets and queued frees. Paused nodes are skipped.
		public void Frame(double delta = 1.0 / 60)
		{
			List<Node> nodes = Root.All().ToList();
			IEnumerable<Node> running = nodes.Where(n => n.IsInsideTree() && n.CanProcess());
			foreach (InputEvent @event in Input.Events)
				foreach (Node node in running) node._Input(@event);
			foreach (Node node in running) node._Process(delta);
			Tweens.RemoveAll(tween => !tween.Advance(delta));
			Input.Events.Clear();
			Input.Pressed.Clear();
			GodotObject.Deferred.ForEach(set => set());
			GodotObject.Deferred.Clear();
			FreeQueue.ForEach(_Free);
			FreeQueue.Clear();
		}
	}

	public static class Input
	{
		public enum MouseModeEnum { Visible, Hidden, Captured, Confined, ConfinedHidden }
		public static MouseModeEnum MouseMode { get; set; }
		internal static readonly HashSet<string> Pressed = new();
		internal static readonly List<InputEvent> Events = new();
		public static void ActionPress(string action) => Pressed.Add(action);
		public static bool IsActionJustPressed(string action) => Pressed.Contains(action);
		public static void ParseInputEvent(InputEvent @event) => Events.Add(@event);
	}

	public class InputEvent : Resource { }
	public class InputEventMouseMotion : InputEvent { public Vector2 Relative { get; set; } }

	public class Resource : GodotObject
	{
		public string ResourcePath { get; set; } = "";

		public void TakeOverPath(string path)
		{
			ResourcePath = path;
			ResourceLoader.Cache[path] = this;
		}
	}

	// Build makes the scene's node tree, as the engine does from a .tscn file.
	public class PackedScene : Resource
	{
		public Func<Node> Build { get; set; }

		public Node Instantiate()
		{
			Node node = Build();
			node.SceneFilePath = ResourcePath;
			return node;
		}
	}

	public static class ResourceLoader
	{
		public enum ThreadLoadStatus { InvalidResource, InProgress, Failed, Loaded }
		internal static readonly Dictionary<string, Resource> Cache = new();
		private static readonly HashSet<string> _requests = new();

		/// <summary>
		/// Only resources registered through TakeOverPath are found, and nothing is read from disk
		/// as Godot does; any other path gives null.
		/// </summary>
		public static T Load<T>(string path) where T : class => Cache.GetValueOrDefault(path) as T;
		public static void LoadThreadedRequest(string path) => _requests.Add(path);

		public static ThreadLoadStatus LoadThreadedGetStatus(string path, Godot.Collections.Array progress = null) =>
			_requests.Contains(path) && Cache.ContainsKey(path) ? ThreadLoadStatus.Loaded : ThreadLoadStatus.InvalidResource;

		public static Resource LoadThreadedGet(string path) => _requests.Remove(path) ? Load<Resource>(path) : null;
	}
}

namespace Godot.Collections
{
	public class Array : List<object> { }
	public class Array<T> : List<T> { }
}
