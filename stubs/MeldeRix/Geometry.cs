// Stand-in for the vendor kernel's (MeldeRix) vector, matrix and pair types: plain maths, real behaviour.
using System;

namespace MeldeRix
{
    /// <summary>Three-component float vector.</summary>
    [Serializable]
    public struct Vectorf : IEquatable<Vectorf>
    {
        public float X;
        public float Y;
        public float Z;

        public Vectorf(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vectorf UnitX => new Vectorf(1, 0, 0);
        public static Vectorf UnitY => new Vectorf(0, 1, 0);
        public static Vectorf UnitZ => new Vectorf(0, 0, 1);

        public float Length => (float)Math.Sqrt(X * X + Y * Y + Z * Z);

        public static Vectorf operator +(Vectorf a, Vectorf b) => new Vectorf(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vectorf operator -(Vectorf a, Vectorf b) => new Vectorf(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vectorf operator -(Vectorf a) => new Vectorf(-a.X, -a.Y, -a.Z);
        public static Vectorf operator *(Vectorf a, float f) => new Vectorf(a.X * f, a.Y * f, a.Z * f);
        public static Vectorf operator *(float f, Vectorf a) => a * f;
        public static Vectorf operator /(Vectorf a, float f) => new Vectorf(a.X / f, a.Y / f, a.Z / f);

        /// <summary>Dot product.</summary>
        public static float operator *(Vectorf a, Vectorf b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        public bool Equals(Vectorf other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Vectorf v && Equals(v);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 17);
        public override string ToString() => string.Format("({0}, {1}, {2})", X, Y, Z);
    }

    /// <summary>4x4 float transformation matrix, identity when created.</summary>
    [Serializable]
    public class TransformationMatrixManaged
    {
        private readonly float[,] m = new float[4, 4];

        public TransformationMatrixManaged()
        {
            for (int i = 0; i < 4; ++i)
                m[i, i] = 1;
        }

        public float this[int row, int col]
        {
            get { return m[row, col]; }
            set { m[row, col] = value; }
        }
    }

    /// <summary>4x4 double transformation matrix, identity when created.</summary>
    [Serializable]
    public class TransformationMatrixManagedD
    {
        private readonly double[,] m = new double[4, 4];

        public TransformationMatrixManagedD()
        {
            for (int i = 0; i < 4; ++i)
                m[i, i] = 1;
        }

        public double this[int row, int col]
        {
            get { return m[row, col]; }
            set { m[row, col] = value; }
        }
    }

    /// <summary>An immutable pair of values.</summary>
    [Serializable]
    public class Pair<T1, T2>
    {
        public Pair(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }

        public T1 Item1 { get; }
        public T2 Item2 { get; }
    }
}
