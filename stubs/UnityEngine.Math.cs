// Stand-in for Unity's engine (UnityEngine), not the engine itself: the math types with only the
// members that this project and its example host call, computed for real.
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public override string ToString() { return $"({x}, {y})"; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static implicit operator Vector4(Vector3 v) { return new Vector4(v.x, v.y, v.z, 0f); }

        public override string ToString() { return $"({x}, {y}, {z})"; }
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public override string ToString() { return $"({x}, {y}, {z}, {w})"; }
    }

    public struct Vector2Int
    {
        public int x, y;

        public Vector2Int(int x, int y) { this.x = x; this.y = y; }

        public static Vector2Int zero { get { return new Vector2Int(0, 0); } }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color clear { get { return new Color(0f, 0f, 0f, 0f); } }

        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }

        public static implicit operator Vector4(Color c) { return new Vector4(c.r, c.g, c.b, c.a); }

        public override string ToString() { return $"RGBA({r}, {g}, {b}, {a})"; }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        /// <summary>Degrees about Z first, then X, then Y.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            var q = System.Numerics.Quaternion.CreateFromYawPitchRoll(y * MathF.PI / 180f, x * MathF.PI / 180f, z * MathF.PI / 180f);
            return new Quaternion(q.X, q.Y, q.Z, q.W);
        }
    }

    /// <summary>mRC is row R, column C; a matrix multiplies column vectors.</summary>
    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

        public static Matrix4x4 identity { get { return new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f }; } }

        public Matrix4x4 inverse
        {
            get
            {
                System.Numerics.Matrix4x4.Invert(ToNumerics(), out var result);
                return FromNumerics(result);
            }
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) { return FromNumerics(a.ToNumerics() * b.ToNumerics()); }

        public static Matrix4x4 Rotate(Quaternion q)
        {
            // System.Numerics builds matrices for row vectors: the transpose of this layout.
            var rotation = System.Numerics.Matrix4x4.CreateFromQuaternion(new System.Numerics.Quaternion(q.x, q.y, q.z, q.w));
            return FromNumerics(System.Numerics.Matrix4x4.Transpose(rotation));
        }

        System.Numerics.Matrix4x4 ToNumerics()
        {
            return new System.Numerics.Matrix4x4(m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33);
        }

        static Matrix4x4 FromNumerics(System.Numerics.Matrix4x4 n)
        {
            return new Matrix4x4
            {
                m00 = n.M11, m01 = n.M12, m02 = n.M13, m03 = n.M14,
                m10 = n.M21, m11 = n.M22, m12 = n.M23, m13 = n.M24,
                m20 = n.M31, m21 = n.M32, m22 = n.M33, m23 = n.M34,
                m30 = n.M41, m31 = n.M42, m32 = n.M43, m33 = n.M44,
            };
        }

        public override string ToString()
        {
            return $"[{m00}, {m01}, {m02}, {m03}; {m10}, {m11}, {m12}, {m13}; {m20}, {m21}, {m22}, {m23}; {m30}, {m31}, {m32}, {m33}]";
        }
    }

    public static class Mathf
    {
        public static float Sqrt(float f) { return MathF.Sqrt(f); }

        public static float Exp(float power) { return MathF.Exp(power); }
    }
}
