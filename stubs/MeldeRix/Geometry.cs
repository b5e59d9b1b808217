// Stand-in for the vendor kernel's (MeldeRix) vector, matrix and pair types: plain maths, real behaviour.
using System;
using System.Globalization;
using System.Linq;

namespace MeldeRix
{
    /// <summary>Three-component float vector; equal when its components are.</summary>
    [Serializable]
    public class Vectorf : Point3d<float>
    {
        public Vectorf()
        {
        }

        public Vectorf(float x, float y, float z) : base(x, y, z)
        {
        }

        public Vectorf(Point3d<float> p) : base(p)
        {
        }

        public static Vectorf UnitX => new Vectorf(1, 0, 0);
        public static Vectorf UnitY => new Vectorf(0, 1, 0);
        public static Vectorf UnitZ => new Vectorf(0, 0, 1);

        public float Length => (float)Math.Sqrt(X * X + Y * Y + Z * Z);

        public float LengthSq => X * X + Y * Y + Z * Z;

        public static Vectorf operator +(Vectorf a, Vectorf b) => new Vectorf(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vectorf operator -(Vectorf a, Vectorf b) => new Vectorf(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vectorf operator -(Vectorf a) => new Vectorf(-a.X, -a.Y, -a.Z);
        public static Vectorf operator *(Vectorf a, float f) => new Vectorf(a.X * f, a.Y * f, a.Z * f);
        public static Vectorf operator *(float f, Vectorf a) => a * f;
        public static Vectorf operator /(Vectorf a, float f) => new Vectorf(a.X / f, a.Y / f, a.Z / f);

        /// <summary>Dot product.</summary>
        public static float operator *(Vectorf a, Vectorf b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        /// <summary>Length.</summary>
        public static float operator ~(Vectorf a) => a.Length;

        /// <summary>The point transformed by m.</summary>
        public Vectorf Transform(TransformationMatrixManaged m) => TransformationMatrixManaged.TransformPoint(m, this);

        public Vectorf TransformedPoint(TransformationMatrixManaged m) => Transform(m);
        /// <summary>Transforms this point in place.</summary>
        public void TransformPoint(TransformationMatrixManaged m)
        {
            MatrixMath.TransformPoint(m, X, Y, Z, out X, out Y, out Z);
        }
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

        public TransformationMatrixManaged(TransformationMatrixManaged other)
        {
            Array.Copy(other.m, m, 16);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is TransformationMatrixManaged other))
                return false;
            for (int i = 0; i < 16; ++i)
                if (m[i / 4, i % 4] != other.m[i / 4, i % 4])
                    return false;
            return true;
        }

        public override int GetHashCode() => m[0, 3].GetHashCode() ^ m[1, 3].GetHashCode() ^ m[2, 3].GetHashCode();

        public static TransformationMatrixManaged operator *(TransformationMatrixManaged a, TransformationMatrixManaged b) => MatrixMath.Multiply(a, b);
        public TransformationMatrixManaged InvertedAffine() => MatrixMath.InvertAffine(this);
        public TransformationMatrixManaged Inverted() => MatrixMath.InvertAffine(this);

        public static Vectorf TransformPoint(TransformationMatrixManaged m, Vectorf p)
        {
            MatrixMath.TransformPoint(m, p.X, p.Y, p.Z, out var x, out var y, out var z);
            return new Vectorf(x, y, z);
        }

        /// <summary>The direction transformed by m: rotation and scale, no translation.</summary>
        public static Vectorf TransformVector(TransformationMatrixManaged m, Vectorf v) =>
            new Vectorf(m[0, 0] * v.X + m[0, 1] * v.Y + m[0, 2] * v.Z, m[1, 0] * v.X + m[1, 1] * v.Y + m[1, 2] * v.Z, m[2, 0] * v.X + m[2, 1] * v.Y + m[2, 2] * v.Z);

        public override string ToString() => string.Join("; ", Enumerable.Range(0, 4).Select(i => string.Join(" ", Enumerable.Range(0, 4).Select(j => m[i, j].ToString(CultureInfo.InvariantCulture)))));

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

        public TransformationMatrixManagedD(TransformationMatrixManagedD other)
        {
            Array.Copy(other.m, m, 16);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is TransformationMatrixManagedD other))
                return false;
            for (int i = 0; i < 16; ++i)
                if (m[i / 4, i % 4] != other.m[i / 4, i % 4])
                    return false;
            return true;
        }

        /// <summary>The matrix in float precision.</summary>
        public TransformationMatrixManaged Cast()
        {
            var result = new TransformationMatrixManaged();
            for (int i = 0; i < 16; ++i)
                result[i / 4, i % 4] = (float)m[i / 4, i % 4];
            return result;
        }

        public override int GetHashCode() => m[0, 3].GetHashCode() ^ m[1, 3].GetHashCode() ^ m[2, 3].GetHashCode();

        /// <summary>Inverse of the affine matrix (invertible 3x3 part plus a translation).</summary>
        public TransformationMatrixManagedD Inverted()
        {
            var result = new TransformationMatrixManagedD();
            MatrixMath.InvertAffine((i, j) => m[i, j], (i, j, value) => result[i, j] = value);
            return result;
        }

        public override string ToString() => string.Join("; ", Enumerable.Range(0, 4).Select(i => string.Join(" ", Enumerable.Range(0, 4).Select(j => m[i, j].ToString(CultureInfo.InvariantCulture)))));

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
        public Pair(T1 first, T2 second)
        {
            First = first;
            Second = second;
        }

        public T1 First { get; }
        public T2 Second { get; }
    }
}
