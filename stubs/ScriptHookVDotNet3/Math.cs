// STAND-IN di ScriptHookVDotNet v3 / GTA V: non è la libreria vera, solo ciò che la mod chiama.
using System;

namespace GTA.Math
{
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero => new Vector3(0f, 0f, 0f);

        public float Length() => (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);

        /// <summary>Normalizza sul posto.</summary>
        public void Normalize()
        {
            // A zero-length vector becomes NaN here, because this stub divides by the length
            // unchecked; ScriptHookVDotNet's Normalize returns early on a zero length and leaves
            // the vector unchanged.
            float l = Length();
            X /= l;
            Y /= l;
            Z /= l;
        }

        public float DistanceTo(Vector3 p) => (p - this).Length();

        public float DistanceTo2D(Vector3 p) => new Vector3(p.X - X, p.Y - Y, 0f).Length();

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator *(Vector3 a, float k) => new Vector3(a.X * k, a.Y * k, a.Z * k);
        public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => (X, Y, Z).GetHashCode();
        public override string ToString() => FormattableString.Invariant($"({X:0.0}, {Y:0.0}, {Z:0.0})");
    }
}
