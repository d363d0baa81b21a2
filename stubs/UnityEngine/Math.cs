// A stand-in for the engine, not the engine: the plain value types and math that the component,
// the example and the tests use, with only the members they call.
using System;

namespace UnityEngine
{
	public struct Vector2 {
		public float x, y;
	}

	/// <summary>
	/// A Vector3 whose length is above zero but below 1e-5 is scaled to unit length in this stub,
	/// whereas Unity's normalized gives the zero vector for it.
	/// </summary>
	public struct Vector3 {
		public float x, y, z;

		public Vector3 (float x, float y, float z)
		{
			this.x = x; this.y = y; this.z = z;
		}

		public static Vector3 operator + (Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
		public static Vector3 operator - (Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
		public static Vector3 operator * (Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
		public static float Dot (Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
		public static Vector3 Cross (Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
		public static Vector3 Min (Vector3 a, Vector3 b) { return new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)); }
		public static Vector3 Max (Vector3 a, Vector3 b) { return new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)); }
		public float sqrMagnitude { get { return Dot(this, this); } }
		public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }
		public Vector3 normalized { get { return magnitude > 0.0f ? this * (1.0f / magnitude) : this; } }
	}

	public struct Vector4 {
		public float x, y, z, w;
	}

	public struct Color {
		public float r, g, b, a;
	}

	public struct Color32 {
		public byte r, g, b, a;
	}

	public struct BoneWeight {
		public int boneIndex0;
	}

	public struct Bounds {
		public Vector3 center, extents;
	}

	public static class Mathf {
		public const float Deg2Rad = (float)(Math.PI / 180.0);
		public static float Tan (float f) { return (float)Math.Tan(f); }
		public static float Abs (float f) { return Math.Abs(f); }
		public static float Min (float a, float b) { return Math.Min(a, b); }
		public static int Min (int a, int b) { return Math.Min(a, b); }
		public static float Max (float a, float b) { return Math.Max(a, b); }
		public static int Clamp (int value, int min, int max) { return value < min ? min : value > max ? max : value; }
	}
}
