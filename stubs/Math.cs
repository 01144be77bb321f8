// Stand-in for the Godot engine's math types, with real arithmetic.
using System;

namespace Godot
{
	public record struct Vector2(float X, float Y)
	{
		public static readonly Vector2 One = new(1, 1);
		public override string ToString() => $"({X}, {Y})";
	}

	public record struct Vector3(float X, float Y, float Z)
	{
		public static readonly Vector3 Zero = new(0, 0, 0);
		public static readonly Vector3 One = new(1, 1, 1);
		public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
		public static Vector3 operator *(Vector3 v, float s) => new(v.X * s, v.Y * s, v.Z * s);
		public static Vector3 operator /(Vector3 v, float s) => new(v.X / s, v.Y / s, v.Z / s);
		public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
		public float DistanceTo(Vector3 to) => (to - this).Length();
		public Vector3 DirectionTo(Vector3 to) => DistanceTo(to) == 0 ? Zero : (to - this) / DistanceTo(to);
		public Vector3 MoveToward(Vector3 to, float delta) => DistanceTo(to) <= delta ? to : this + DirectionTo(to) * delta;
		public override string ToString() => $"({X}, {Y}, {Z})";
	}

	public record struct Color(float R, float G, float B, float A = 1);

	public class Gradient : Resource
	{
		public Color[] Colors { get; set; } = System.Array.Empty<Color>();
		/// <summary>
		/// An index outside Colors throws here, whereas Godot reports an error and returns a
		/// default Color.
		/// </summary>
		public Color GetColor(int point) => Colors[point];
	}

	public static class Mathf
	{
		public const float Pi = MathF.PI;
		public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
		public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
	}
}
