// Stand-in for the vendor kernel's (MeldeRix) machine tree, CNC simulator and geometry data types: real tree, kinematics, maths and meshes; no collision checking, cutting or drawing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using MeldeRix.CNCSim;
using MeldeRix.Simulations;
using MeldeRix.Streaming.Model;
using MeldeRix.Streaming.Model.MachineTree;
using MeldeRix.Util;

namespace MeldeRix
{
    /// <summary>A point with three components of any type; equal when the components are equal.</summary>
    [Serializable]
    public class Point3d<T> : IEquatable<Point3d<T>>
    {
        public T X;
        public T Y;
        public T Z;

        public Point3d()
        {
        }

        public Point3d(T x, T y, T z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Point3d(Point3d<T> other)
            : this(other.X, other.Y, other.Z)
        {
        }

        public bool Equals(Point3d<T> other)
        {
            var comparer = EqualityComparer<T>.Default;
            return other != null && other.GetType() == GetType()
                && comparer.Equals(X, other.X) && comparer.Equals(Y, other.Y) && comparer.Equals(Z, other.Z);
        }

        public override bool Equals(object obj) => Equals(obj as Point3d<T>);

        public override int GetHashCode()
        {
            var comparer = EqualityComparer<T>.Default;
            return comparer.GetHashCode(X) ^ (comparer.GetHashCode(Y) * 397) ^ (comparer.GetHashCode(Z) * 17);
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", X, Y, Z);
    }

    /// <summary>Three-component double vector.</summary>
    [Serializable]
    public class Vectord : Point3d<double>
    {
        public Vectord()
        {
        }

        public Vectord(double x, double y, double z)
            : base(x, y, z)
        {
        }

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public static Vectord operator +(Vectord a, Vectord b) => new Vectord(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vectord operator -(Vectord a, Vectord b) => new Vectord(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vectord operator -(Vectord a) => new Vectord(-a.X, -a.Y, -a.Z);
        public static Vectord operator *(Vectord a, double f) => new Vectord(a.X * f, a.Y * f, a.Z * f);
        public static Vectord operator *(double f, Vectord a) => a * f;
    }

    /// <summary>
    /// Axis-aligned box; a box made with no points is empty (zero corners, zero diagonal). The
    /// corners of a non-empty box are the stored vectors, so they can be transformed in place;
    /// <see cref="Sort"/> then restores the min/max order.
    /// </summary>
    [Serializable]
    public class BoundingBoxf
    {
        private readonly Vectorf lowerLeft = new Vectorf(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        private readonly Vectorf upperRight = new Vectorf(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
        private bool empty = true;

        public BoundingBoxf()
        {
        }

        public BoundingBoxf(Vectorf lowerLeft, Vectorf upperRight)
        {
            Add(lowerLeft);
            Add(upperRight);
        }

        public BoundingBoxf(BoundingBoxf other)
        {
            Add(other);
        }

        public bool IsEmpty => empty;

        public Vectorf LowerLeft => IsEmpty ? new Vectorf(0, 0, 0) : lowerLeft;

        public Vectorf UpperRight => IsEmpty ? new Vectorf(0, 0, 0) : upperRight;

        public Vectorf Center => IsEmpty ? new Vectorf(0, 0, 0) : new Vectorf((lowerLeft.X + upperRight.X) / 2, (lowerLeft.Y + upperRight.Y) / 2, (lowerLeft.Z + upperRight.Z) / 2);

        public Vectorf Size => IsEmpty ? new Vectorf(0, 0, 0) : new Vectorf(upperRight.X - lowerLeft.X, upperRight.Y - lowerLeft.Y, upperRight.Z - lowerLeft.Z);

        /// <summary>Length of the diagonal; infinite for unbounded boxes, 0 for an empty one.</summary>
        public float Diagonal
        {
            get
            {
                if (IsEmpty)
                    return 0;
                double dx = upperRight.X - lowerLeft.X, dy = upperRight.Y - lowerLeft.Y, dz = upperRight.Z - lowerLeft.Z;
                return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
        }

        public void Add(float x, float y, float z)
        {
            Sort();
            lowerLeft.X = Math.Min(lowerLeft.X, x);
            lowerLeft.Y = Math.Min(lowerLeft.Y, y);
            lowerLeft.Z = Math.Min(lowerLeft.Z, z);
            upperRight.X = Math.Max(upperRight.X, x);
            upperRight.Y = Math.Max(upperRight.Y, y);
            upperRight.Z = Math.Max(upperRight.Z, z);
            empty = false;
        }

        public void Add(Vectorf point)
        {
            if ((object)point != null)
                Add(point.X, point.Y, point.Z);
        }

        public void Add(BoundingBoxf box)
        {
            if (box == null || box.IsEmpty)
                return;
            box.Sort();
            Add(box.lowerLeft.X, box.lowerLeft.Y, box.lowerLeft.Z);
            Add(box.upperRight.X, box.upperRight.Y, box.upperRight.Z);
        }

        /// <summary>Swaps corner components where the lower one is greater, e.g. after both corners were transformed.</summary>
        public void Sort()
        {
            if (IsEmpty)
                return;
            if (lowerLeft.X > upperRight.X)
                (lowerLeft.X, upperRight.X) = (upperRight.X, lowerLeft.X);
            if (lowerLeft.Y > upperRight.Y)
                (lowerLeft.Y, upperRight.Y) = (upperRight.Y, lowerLeft.Y);
            if (lowerLeft.Z > upperRight.Z)
                (lowerLeft.Z, upperRight.Z) = (upperRight.Z, lowerLeft.Z);
        }

        public bool Contains(Vectorf point)
        {
            Sort();
            return !IsEmpty && point.X >= lowerLeft.X && point.X <= upperRight.X && point.Y >= lowerLeft.Y && point.Y <= upperRight.Y
                && point.Z >= lowerLeft.Z && point.Z <= upperRight.Z;
        }

        public override string ToString() => IsEmpty ? "(empty)" : LowerLeft + " - " + UpperRight;
    }

    /// <summary>Accumulates points and boxes; <see cref="BoundingBox"/> stays null until something was added.</summary>
    public class BoundingBoxCalculator
    {
        private readonly BoundingBoxf box = new BoundingBoxf();

        /// <summary>A copy of the box around everything added so far, or null if nothing was.</summary>
        public BoundingBoxf BoundingBox => box.IsEmpty ? null : new BoundingBoxf(box);

        public void Add(BoundingBoxf boundingBox) => box.Add(boundingBox);

        public void Add(Vectorf point) => box.Add(point);

        public void Add(Point3d<float> point)
        {
            if (point != null)
                box.Add(point.X, point.Y, point.Z);
        }

        public void Add(Point3d<double> point)
        {
            if (point != null)
                box.Add((float)point.X, (float)point.Y, (float)point.Z);
        }

    }

    /// <summary>Indexed triangle mesh in float precision.</summary>
    [Serializable]
    public class Meshf : IDisposable
    {
        private readonly List<float> coordinates = new List<float>();
        private readonly List<int> indices = new List<int>();

        public Meshf()
            : this(Unit.Millimeter)
        {
        }

        public Meshf(Unit units)
        {
            Units = units;
        }

        public Unit Units { get; }

        public bool IsDisposed { get; private set; }

        public int VertexCount => coordinates.Count / 3;

        public int TriangleCount => indices.Count / 3;

        /// <summary>Box around all vertices, or null for a mesh without vertices.</summary>
        public BoundingBoxf BoundingBox
        {
            get
            {
                if (coordinates.Count == 0)
                    return null;
                var box = new BoundingBoxf();
                for (int i = 0; i < coordinates.Count; i += 3)
                    box.Add(coordinates[i], coordinates[i + 1], coordinates[i + 2]);
                return box;
            }
        }

        /// <summary>Adds a vertex and returns its index.</summary>
        public int AddVertex(float x, float y, float z)
        {
            coordinates.Add(x);
            coordinates.Add(y);
            coordinates.Add(z);
            return VertexCount - 1;
        }

        public int AddVertex(Vectorf vertex) => AddVertex(vertex.X, vertex.Y, vertex.Z);

        public Vectorf GetVertex(int index)
        {
            if (index < 0 || index >= VertexCount)
                throw new ArgumentOutOfRangeException(nameof(index));
            return new Vectorf(coordinates[3 * index], coordinates[3 * index + 1], coordinates[3 * index + 2]);
        }

        /// <summary>Adds a triangle made of three existing vertices.</summary>
        public void AddTriangle(int a, int b, int c)
        {
            foreach (var index in new[] { a, b, c })
            {
                if (index < 0 || index >= VertexCount)
                    throw new ArgumentOutOfRangeException(nameof(index), "No vertex " + index + " in the mesh.");
            }
            indices.Add(a);
            indices.Add(b);
            indices.Add(c);
        }

        /// <summary>Adds a triangle with three new vertices.</summary>
        public void AddTriangle(Vectorf a, Vectorf b, Vectorf c) => AddTriangle(AddVertex(a), AddVertex(b), AddVertex(c));

        public void GetTriangle(int index, out int a, out int b, out int c)
        {
            if (index < 0 || index >= TriangleCount)
                throw new ArgumentOutOfRangeException(nameof(index));
            a = indices[3 * index];
            b = indices[3 * index + 1];
            c = indices[3 * index + 2];
        }

        public void Scale(float factor)
        {
            for (int i = 0; i < coordinates.Count; ++i)
                coordinates[i] *= factor;
        }

        /// <summary>Moves every vertex by the matrix (column vectors, translation in column 3).</summary>
        public void Transform(TransformationMatrixManaged matrix)
        {
            for (int i = 0; i < coordinates.Count; i += 3)
            {
                MatrixMath.TransformPoint(matrix, coordinates[i], coordinates[i + 1], coordinates[i + 2],
                    out var x, out var y, out var z);
                coordinates[i] = x;
                coordinates[i + 1] = y;
                coordinates[i + 2] = z;
            }
        }

        public Meshf Clone()
        {
            var copy = new Meshf(Units);
            copy.coordinates.AddRange(coordinates);
            copy.indices.AddRange(indices);
            return copy;
        }

        /// <summary>Writes the mesh as an ASCII STL file.</summary>
        public static void WriteSTL(string fileName, Meshf mesh)
        {
            if (mesh == null)
                throw new ArgumentNullException(nameof(mesh));
            using (var writer = new StreamWriter(fileName))
                mesh.WriteSTL(writer);
        }

        public void WriteSTL(TextWriter writer)
        {
            var culture = CultureInfo.InvariantCulture;
            writer.WriteLine("solid mesh");
            for (int t = 0; t < TriangleCount; ++t)
            {
                GetTriangle(t, out var ia, out var ib, out var ic);
                Vectorf a = GetVertex(ia), b = GetVertex(ib), c = GetVertex(ic);
                float ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z;
                float vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
                float nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                var length = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
                if (length > 0)
                {
                    nx /= length;
                    ny /= length;
                    nz /= length;
                }
                writer.WriteLine(string.Format(culture, "  facet normal {0:E6} {1:E6} {2:E6}", nx, ny, nz));
                writer.WriteLine("    outer loop");
                foreach (var v in new[] { a, b, c })
                    writer.WriteLine(string.Format(culture, "      vertex {0:E6} {1:E6} {2:E6}", v.X, v.Y, v.Z));
                writer.WriteLine("    endloop");
                writer.WriteLine("  endfacet");
            }
            writer.WriteLine("endsolid mesh");
        }

        public void Dispose()
        {
            coordinates.Clear();
            indices.Clear();
            IsDisposed = true;
        }
    }

    /// <summary>Closed or open 2D contour (e.g. a holder profile) as a list of points.</summary>
    [Serializable]
    public class Contour2df
    {
        public Contour2df()
        {
        }

        public Contour2df(IEnumerable<PointF> points)
        {
            Points.AddRange(points);
        }

        public List<PointF> Points { get; } = new List<PointF>();

        public int PointCount => Points.Count;

        public void AddPoint(float x, float y) => Points.Add(new PointF(x, y));
    }

    /// <summary>Base of the 3D geometries (lines, polylines) the toolpath creators return.</summary>
    [Serializable]
    public abstract class Geometry3d
    {
        public abstract int PointCount { get; }

        public abstract Point3d<double> GetPoint(int index);
    }

    /// <summary>Polyline through double-precision points.</summary>
    [Serializable]
    public class Polyline3dd : Geometry3d
    {
        private readonly List<Point3d<double>> points = new List<Point3d<double>>();

        public override int PointCount => points.Count;

        public IReadOnlyList<Point3d<double>> Points => points;

        public void AddPoint(Point3d<double> point)
        {
            points.Add(point ?? throw new ArgumentNullException(nameof(point)));
        }

        public override Point3d<double> GetPoint(int index) => points[index];
    }

    /// <summary>A geometry together with the colour it is shown in.</summary>
    [Serializable]
    public class Geometry3dView
    {
        public Geometry3dView(Geometry3d geometry, Color color)
        {
            Geometry = geometry;
            Color = color;
        }

        public Geometry3d Geometry { get; }
        public Color Color { get; }
    }

    /// <summary>Extra wireframe geometry streamed in by the host, with its colour.</summary>
    [Serializable]
    public class WireframeGeometry
    {
        public WireframeGeometry(Geometry3d geometry, Color color)
        {
            Geometry = geometry;
            Color = color;
        }

        public Geometry3d Geometry { get; }
        public Color Color { get; }
    }

    /// <summary>The machine axes (node ids, in machine order) that belong to one spindle.</summary>
    [Serializable]
    public class SpindleAxisGroup
    {
        public SpindleAxisGroup(string groupName, IEnumerable<string> axesInOrderAsFoundInMachine)
        {
            GroupName = groupName;
            AxesInOrderAsFoundInMachine = axesInOrderAsFoundInMachine.ToList();
        }

        public string GroupName { get; }
        public List<string> AxesInOrderAsFoundInMachine { get; }

        public override string ToString() => GroupName;
    }

    /// <summary>The machine axes (node ids, in machine order) that move one arm or turret, i.e. one stream.</summary>
    [Serializable]
    public class ArmOrTurretAxisGroup
    {
        public ArmOrTurretAxisGroup(string groupName, IEnumerable<string> axesInOrderAsFoundInMachine)
        {
            GroupName = groupName;
            AxesInOrderAsFoundInMachine = axesInOrderAsFoundInMachine.ToList();
        }

        public string GroupName { get; }
        public List<string> AxesInOrderAsFoundInMachine { get; }
        public int StreamId { get; set; }

        public override string ToString() => GroupName;
    }

    /// <summary>An arm or turret (stream) name with a stock name; equal when both names are.</summary>
    [Serializable]
    public sealed class ArmOrTurretStockPair : IEquatable<ArmOrTurretStockPair>
    {
        public ArmOrTurretStockPair(string stream, string stock)
        {
            Stream = stream;
            Stock = stock;
        }

        public string Stream { get; }
        public string Stock { get; }

        public bool Equals(ArmOrTurretStockPair other) => other != null && Stream == other.Stream && Stock == other.Stock;
        public override bool Equals(object obj) => Equals(obj as ArmOrTurretStockPair);
        public override int GetHashCode() => ((Stream?.GetHashCode() ?? 0) * 397) ^ (Stock?.GetHashCode() ?? 0);
        public override string ToString() => Stream + "/" + Stock;
    }

    /// <summary>Stock, fixture and workpiece meshes by component, plus the tools by id.</summary>
    public class KinematicTree
    {
        private readonly List<KinematicNode> items = new List<KinematicNode>();

        public Dictionary<LatheComponents, Meshf> Stocks { get; } = new Dictionary<LatheComponents, Meshf>();
        public Dictionary<LatheComponents, Meshf> Fixtures { get; } = new Dictionary<LatheComponents, Meshf>();
        public Dictionary<LatheComponents, Meshf> Workpieces { get; } = new Dictionary<LatheComponents, Meshf>();
        public Dictionary<int, ToolWithMetaData> Tools { get; } = new Dictionary<int, ToolWithMetaData>();

        /// <summary>Every stock, fixture and workpiece; a component added again replaces its earlier entry.</summary>
        public IReadOnlyList<KinematicNode> Items => items;

        public void AddStock(LatheComponents comp, Meshf mesh) => Add(Stocks, new KinematicNode(comp, mesh, false, false));
        public void AddFixture(LatheComponents comp, Meshf mesh) => Add(Fixtures, new KinematicNode(comp, mesh, false, true));
        public void AddWorkpiece(LatheComponents comp, Meshf mesh) => Add(Workpieces, new KinematicNode(comp, mesh, true, false));

        private void Add(Dictionary<LatheComponents, Meshf> target, KinematicNode item)
        {
            target[item.Comp] = item.Mesh;
            items.RemoveAll(x => x.Comp.Equals(item.Comp) && x.IsWorkpiece == item.IsWorkpiece && x.IsFixture == item.IsFixture);
            items.Add(item);
        }
    }

    /// <summary>One mesh of a <see cref="KinematicTree"/> with the component it belongs to.</summary>
    public class KinematicNode
    {
        public KinematicNode(LatheComponents comp, Meshf mesh, bool isWorkpiece, bool isFixture)
        {
            Comp = comp;
            Mesh = mesh;
            IsWorkpiece = isWorkpiece;
            IsFixture = isFixture;
        }

        public LatheComponents Comp { get; }
        public Meshf Mesh { get; }
        public bool IsWorkpiece { get; }
        public bool IsFixture { get; }
    }

    /// <summary>Low-level engine calls.</summary>
    public interface INativeEngineAccessor
    {
        /// <summary>Moves the axes to the values; simulate asks for collision checking and cutting on the way.</summary>
        void SetAxes(Simulator simulator, IReadOnlyDictionary<AxisNode, float> axisValues, bool simulate);
    }

    /// <summary>Sets the axis values directly, in one step (there is no collision checking or cutting to simulate).</summary>
    public class NativeEngineAccessor : INativeEngineAccessor
    {
        public void SetAxes(Simulator simulator, IReadOnlyDictionary<AxisNode, float> axisValues, bool simulate)
        {
            if (simulator == null)
                throw new ArgumentNullException(nameof(simulator));
            if (simulator.IsDisposed)
                throw new ObjectDisposedException(nameof(Simulator));
            foreach (var axisValue in axisValues)
                axisValue.Key.Value = axisValue.Value;
            simulator.CountSetAxes(axisValues.Count);
        }
    }

    /// <summary>4x4 matrix maths on <see cref="TransformationMatrixManaged"/> (column vectors, translation in column 3).</summary>
    internal static class MatrixMath
    {
        public static TransformationMatrixManaged Copy(TransformationMatrixManaged m)
        {
            var r = new TransformationMatrixManaged();
            for (int i = 0; i < 4; ++i)
                for (int j = 0; j < 4; ++j)
                    r[i, j] = m[i, j];
            return r;
        }

        public static TransformationMatrixManaged Multiply(TransformationMatrixManaged a, TransformationMatrixManaged b)
        {
            var r = new TransformationMatrixManaged();
            for (int i = 0; i < 4; ++i)
            {
                for (int j = 0; j < 4; ++j)
                {
                    double sum = 0;
                    for (int k = 0; k < 4; ++k)
                        sum += (double)a[i, k] * b[k, j];
                    r[i, j] = (float)sum;
                }
            }
            return r;
        }

        /// <summary>Inverse of an affine matrix (any invertible 3x3 part plus a translation).</summary>
        public static TransformationMatrixManaged InvertAffine(TransformationMatrixManaged m)
        {
            var r = new TransformationMatrixManaged();
            InvertAffine((i, j) => m[i, j], (i, j, value) => r[i, j] = (float)value);
            return r;
        }

        /// <summary>Writes the inverse of the affine matrix read through get, row by row, through set.</summary>
        public static void InvertAffine(Func<int, int, double> get, Action<int, int, double> set)
        {
            double a = get(0, 0), b = get(0, 1), c = get(0, 2);
            double d = get(1, 0), e = get(1, 1), f = get(1, 2);
            double g = get(2, 0), h = get(2, 1), k = get(2, 2);
            double det = a * (e * k - f * h) - b * (d * k - f * g) + c * (d * h - e * g);
            if (det == 0)
                throw new InvalidOperationException("The matrix cannot be inverted.");
            var inv = new double[3, 3]
            {
                { (e * k - f * h) / det, (c * h - b * k) / det, (b * f - c * e) / det },
                { (f * g - d * k) / det, (a * k - c * g) / det, (c * d - a * f) / det },
                { (d * h - e * g) / det, (b * g - a * h) / det, (a * e - b * d) / det },
            };
            for (int i = 0; i < 3; ++i)
            {
                double t = 0;
                for (int j = 0; j < 3; ++j)
                {
                    set(i, j, inv[i, j]);
                    t -= inv[i, j] * get(j, 3);
                }
                set(i, 3, t);
            }
        }

        public static TransformationMatrixManaged Translation(float x, float y, float z)
        {
            var r = new TransformationMatrixManaged();
            r[0, 3] = x;
            r[1, 3] = y;
            r[2, 3] = z;
            return r;
        }

        /// <summary>Rotation by the angle (degrees, right-handed) about the axis through the center.</summary>
        public static TransformationMatrixManaged Rotation(Vectorf axis, Vectorf center, float degrees)
        {
            double x = axis.X, y = axis.Y, z = axis.Z;
            double length = Math.Sqrt(x * x + y * y + z * z);
            if (length == 0)
                throw new InvalidOperationException("A rotation axis needs a direction.");
            x /= length;
            y /= length;
            z /= length;
            double angle = degrees * Math.PI / 180, cos = Math.Cos(angle), sin = Math.Sin(angle), t = 1 - cos;
            var rot = new double[3, 3]
            {
                { t * x * x + cos, t * x * y - sin * z, t * x * z + sin * y },
                { t * x * y + sin * z, t * y * y + cos, t * y * z - sin * x },
                { t * x * z - sin * y, t * y * z + sin * x, t * z * z + cos },
            };
            double[] c = { center.X, center.Y, center.Z };
            var r = new TransformationMatrixManaged();
            for (int i = 0; i < 3; ++i)
            {
                double shift = c[i];
                for (int j = 0; j < 3; ++j)
                {
                    r[i, j] = (float)rot[i, j];
                    shift -= rot[i, j] * c[j];
                }
                r[i, 3] = (float)shift;
            }
            return r;
        }

        public static void TransformPoint(TransformationMatrixManaged m, float x, float y, float z,
            out float rx, out float ry, out float rz)
        {
            rx = (float)((double)m[0, 0] * x + (double)m[0, 1] * y + (double)m[0, 2] * z + m[0, 3]);
            ry = (float)((double)m[1, 0] * x + (double)m[1, 1] * y + (double)m[1, 2] * z + m[1, 3]);
            rz = (float)((double)m[2, 0] * x + (double)m[2, 1] * y + (double)m[2, 2] * z + m[2, 3]);
        }
    }
}

namespace MeldeRix.Streaming.Model.Enums
{
    /// <summary>Kind of machine a machine simulation operation runs on.</summary>
    public enum MachType
    {
        Mill,
        Lathe,
        MillTurn,
        WireEdm,
    }

    /// <summary>How a spindle is driven: not at all, turning, or as a positioned (C) axis.</summary>
    public enum SpindleMode
    {
        Off,
        Spinning,
        Positioning,
    }
}

namespace MeldeRix.Streaming.Model.MachineTree
{
    /// <summary>A machine definition: the node hierarchy under <see cref="Root"/> and the collision checks.</summary>
    [Serializable]
    public class MachineTree
    {
        public MachineTree()
            : this(new RootNode("root"))
        {
        }

        public MachineTree(RootNode root)
        {
            Root = root ?? throw new ArgumentNullException(nameof(root));
        }

        public RootNode Root { get; }

        public List<CollisionPair> Collisions { get; } = new List<CollisionPair>();

        /// <summary>The node with the id (the root included), or null.</summary>
        public Node FindNode(string id) => Root.Id == id ? Root : Root.FindChildWithId(id);

        public IEnumerable<Node> GetAllNodes() => Root.GetSelfAndDescendants();
    }

    /// <summary>Base of the machine tree nodes: id, parent and children, and the engine state it inherits.</summary>
    [Serializable]
    public abstract class Node : MachineItemNode
    {
        private List<Node> children = new List<Node>();
        private string name;

        protected Node(string id)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
        }

        public string Id { get; set; }

        /// <summary>The name the engine knows the node by; the id unless set otherwise.</summary>
        public override string Name
        {
            get { return name ?? Id; }
            set { name = value; }
        }

        public IReadOnlyList<Node> Children => children;

        /// <summary>Adds the node as the last child, taking it away from its former parent.</summary>
        public void AddChild(Node child)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));
            for (var node = this; node != null; node = node.Parent)
            {
                if (node == child)
                    throw new InvalidOperationException($"Node '{child.Id}' cannot become a child of itself or of its own descendant.");
            }
            child.Parent?.RemoveChild(child);
            children.Add(child);
            child.Parent = this;
        }

        public bool RemoveChild(Node child)
        {
            if (child == null || !children.Remove(child))
                return false;
            child.Parent = null;
            return true;
        }

        public abstract void AcceptVisitor(INodeVisitor visitor);

        /// <summary>This node and everything below it, parents before children.</summary>
        public IEnumerable<Node> GetSelfAndDescendants()
        {
            var stack = new Stack<Node>();
            stack.Push(this);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                yield return node;
                for (int i = node.children.Count - 1; i >= 0; --i)
                    stack.Push(node.children[i]);
            }
        }

        /// <summary>All nodes of the type, this node included, parents before children.</summary>
        public IEnumerable<T> FindAll<T>() where T : Node => GetSelfAndDescendants().OfType<T>();

        public T FindFirstOrDefault<T>() where T : Node => FindAll<T>().FirstOrDefault();

        /// <summary>Like <see cref="FindFirstOrDefault{T}"/>, but throws if there is no such node.</summary>
        public T FindFirst<T>() where T : Node
        {
            return FindFirstOrDefault<T>()
                ?? throw new InvalidOperationException($"There is no {typeof(T).Name} in the tree below '{Id}'.");
        }

        /// <summary>The first node below this one with the id, or null.</summary>
        public Node FindChildWithId(string id) => GetSelfAndDescendants().Skip(1).FirstOrDefault(x => x.Id == id);

        /// <summary>The nearest node of the type going upwards, starting with this node; null if none.</summary>
        public T FindParent<T>() where T : Node
        {
            for (var node = this; node != null; node = node.Parent)
            {
                if (node is T found)
                    return found;
            }
            return null;
        }

        /// <summary>Deep copy of this subtree (meshes and matrices shared), not attached to anything.</summary>
        public Node CloneTree()
        {
            var copy = (Node)MemberwiseClone();
            copy.ResetCopiedState();
            copy.children = new List<Node>();
            foreach (var child in children)
                copy.AddChild(child.CloneTree());
            return copy;
        }

        public override string ToString() => GetType().Name + " " + Id;
    }

    [Serializable]
    public class RootNode : Node
    {
        public RootNode(string id)
            : base(id)
        {
        }

        public override void AcceptVisitor(INodeVisitor visitor) => visitor.Visit(this);
    }

    [Serializable]
    public class HeadNode : Node
    {
        public HeadNode(string id)
            : base(id)
        {
        }

        public override void AcceptVisitor(INodeVisitor visitor) => visitor.Visit(this);
    }

    [Serializable]
    public class MagazineNode : Node
    {
        public MagazineNode(string id)
            : base(id)
        {
        }

        public override void AcceptVisitor(INodeVisitor visitor) => visitor.Visit(this);
    }

    [Serializable]
    public class TailStockNode : Node
    {
        public TailStockNode(string id)
            : base(id)
        {
        }

        public override void AcceptVisitor(INodeVisitor visitor) => visitor.Visit(this);
    }

    /// <summary>Linear axis: its subtree moves by <see cref="Value"/> along <see cref="Direction"/>.</summary>
    [Serializable]
    public class AxisNode : Node
    {
        public AxisNode(string id)
            : base(id)
        {
        }

        public Vectorf Direction { get; set; } = new Vectorf(1, 0, 0);

        /// <summary>Current axis value, set by the simulator.</summary>
        public float Value { get; set; }

        public override void AcceptVisitor(INodeVisitor visitor) => visitor.Visit(this);

        protected override TransformationMatrixManaged GetMotionMatrix()
        {
            return MatrixMath.Translation(Direction.X * Value, Direction.Y * Value, Direction.Z * Value);
        }
    }

    /// <summary>Rotary axis: its subtree turns by <see cref="AxisNode.Value"/> degrees about the direction through <see cref="Center"/>.</summary>
    [Serializable]
    public class RotationAxisNode : AxisNode
    {
        public RotationAxisNode(string id)
            : base(id)
        {
        }

        public Vectorf Center { get; set; } = new Vectorf(0, 0, 0);

        public override void AcceptVisitor(INodeVisitor visitor) => visitor.Visit(this);

        protected override TransformationMatrixManaged GetMotionMatrix() => MatrixMath.Rotation(Direction, Center, Value);
    }

    /// <summary>Fixed transformation given by <see cref="Matrix"/> (identity when it has none).</summary>
    [Serializable]
    public class TransformationNode : Node
    {
        public TransformationNode(string id)
            : base(id)
        {
        }

        public Optional<TransformationMatrixManaged> Matrix { get; set; } = Optional<TransformationMatrixManaged>.None();

        /// <summary>
        /// The engine's numeric handle of the node (see <see cref="Simulator.GetNodeById"/>); the
        /// string id stays available through <see cref="Node.Id"/>.
        /// </summary>
        public new int Id => EngineId;

        public override void AcceptVisitor(INodeVisitor visitor) => visitor.Visit(this);

        protected override TransformationMatrixManaged GetDefaultBaseMatrix()
        {
            return Matrix.HasValue && Matrix.Value != null ? MatrixMath.Copy(Matrix.Value) : base.GetDefaultBaseMatrix();
        }
    }

    /// <summary>The transformation that places a workpiece.</summary>
    [Serializable]
    public class WorkpieceTransformNode : TransformationNode
    {
        public WorkpieceTransformNode(string id)
            : base(id)
        {
        }

        public override void AcceptVisitor(INodeVisitor visitor) => visitor.Visit(this);
    }

    /// <summary>Base of the nodes that carry a mesh and its surface look.</summary>
    [Serializable]
    public abstract class MeshNode : Node
    {
        protected MeshNode(string id)
            : base(id)
        {
        }

        /// <summary>The node's mesh; its value is null when the node has none.</summary>
        public Serializable<Meshf> Mesh { get; set; } = new Serializable<Meshf>((Meshf)null);

        public float ReflectivityIndex { get; set; }

        /// <summary>Texture image file contents; empty when the node has no texture.</summary>
        public byte[] TextureBytes { get; set; } = new byte[0];
    }

    /// <summary>A machine part.</summary>
    [Serializable]
    public class GeometryNode : MeshNode
    {
        public GeometryNode(string id)
            : base(id)
        {
        }

        public override void AcceptVisitor(INodeVisitor visitor) => visitor.Visit(this);
    }

    [Serializable]
    public class FixtureNode : MeshNode
    {
        public FixtureNode(string id)
            : base(id)
        {
        }

        public override void AcceptVisitor(INodeVisitor visitor) => visitor.Visit(this);
    }

    [Serializable]
    public class StockNode : MeshNode
    {
        public StockNode(string id)
            : base(id)
        {
        }

        /// <summary>The stock this node stands for, identified by the node id.</summary>
        public StockId GetStockId() => new StockId(Id);

        public override void AcceptVisitor(INodeVisitor visitor) => visitor.Visit(this);
    }

    [Serializable]
    public class WorkpieceNode : MeshNode
    {
        public WorkpieceNode(string id)
            : base(id)
        {
        }

        public override void AcceptVisitor(INodeVisitor visitor) => visitor.Visit(this);
    }

    /// <summary>Where a tool is mounted.</summary>
    [Serializable]
    public class ToolNode : MeshNode
    {
        public ToolNode(string id)
            : base(id)
        {
        }

        public override void AcceptVisitor(INodeVisitor visitor) => visitor.Visit(this);
    }

    /// <summary>Double dispatch over the node kinds (see <see cref="Node.AcceptVisitor"/>).</summary>
    public interface INodeVisitor
    {
        void Visit(StockNode node);
        void Visit(RootNode node);
        void Visit(MagazineNode node);
        void Visit(HeadNode node);
        void Visit(AxisNode node);
        void Visit(GeometryNode node);
        void Visit(RotationAxisNode node);
        void Visit(ToolNode node);
        void Visit(TransformationNode node);
        void Visit(WorkpieceTransformNode node);
        void Visit(FixtureNode node);
        void Visit(TailStockNode node);
        void Visit(WorkpieceNode node);
    }

    /// <summary>Node ids checked against each other for collisions; the text form joins them with commas.</summary>
    [Serializable]
    public class CollisionGroup
    {
        public CollisionGroup()
        {
        }

        public CollisionGroup(IEnumerable<string> nodes)
        {
            Nodes.AddRange(nodes);
        }

        public List<string> Nodes { get; } = new List<string>();

        public override string ToString() => string.Join(",", Nodes);
    }

    /// <summary>A named collision check between two node groups.</summary>
    [Serializable]
    public class CollisionPair
    {
        public CollisionPair(string name, CollisionGroup first, CollisionGroup second, bool readOnly = false)
        {
            Name = name;
            First = first ?? throw new ArgumentNullException(nameof(first));
            Second = second ?? throw new ArgumentNullException(nameof(second));
            ReadOnly = readOnly;
        }

        public string Name { get; set; }
        public CollisionGroup First { get; }
        public CollisionGroup Second { get; }
        public bool ReadOnly { get; set; }

        public override string ToString() => Name;
    }

    /// <summary>
    /// The cloned parts of a machine: each entry maps the id of a node that is a clone to the id
    /// of the node it copies; only entries whose two nodes exist in the tree are kept.
    /// </summary>
    public class Clonings : IEnumerable<KeyValuePair<Node, Node>>
    {
        private readonly List<KeyValuePair<Node, Node>> pairs = new List<KeyValuePair<Node, Node>>();

        public Clonings(IReadOnlyDictionary<string, string> clonings, MachineTree machineTree)
        {
            if (clonings == null)
                throw new ArgumentNullException(nameof(clonings));
            if (machineTree == null)
                throw new ArgumentNullException(nameof(machineTree));
            foreach (var entry in clonings)
            {
                var clone = machineTree.FindNode(entry.Key);
                var source = machineTree.FindNode(entry.Value);
                if (clone != null && source != null)
                    pairs.Add(new KeyValuePair<Node, Node>(clone, source));
            }
        }

        public int Count => pairs.Count;

        /// <summary>The node the clone copies, or null if the node is no clone.</summary>
        public Node GetSource(Node clone) => pairs.FirstOrDefault(x => x.Key == clone).Value;

        public IEnumerator<KeyValuePair<Node, Node>> GetEnumerator() => pairs.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Prepares a streamed machine tree for the data provider.</summary>
    public static class MachineTreeInteractor
    {
        /// <summary>Node colours only matter for drawing, which the stand-in does not do: nothing changes.</summary>
        public static void UpdateColors(MachineTree machineTree, DataProvider dataProvider)
        {
            if (machineTree == null)
                throw new ArgumentNullException(nameof(machineTree));
        }

        /// <summary>
        /// Gives stock, workpiece and fixture nodes that have no mesh the mesh of the same kind from
        /// the kinematics, when the kinematics hold exactly one such mesh (otherwise which node gets
        /// which mesh is unknown and the nodes are left alone). With clonings, clones get their
        /// meshes from <see cref="ApplyCloning"/> instead.
        /// </summary>
        public static void SetDefaultMeshes(MachineTree machineTree, KinematicTree kinematics, bool hasClonings)
        {
            if (machineTree == null)
                throw new ArgumentNullException(nameof(machineTree));
            if (kinematics == null)
                return;
            SetDefaultMesh(machineTree.Root.FindAll<StockNode>(), kinematics.Stocks.Values);
            SetDefaultMesh(machineTree.Root.FindAll<WorkpieceNode>(), kinematics.Workpieces.Values);
            SetDefaultMesh(machineTree.Root.FindAll<FixtureNode>(), kinematics.Fixtures.Values);
        }

        /// <summary>Gives every clone that has no mesh the mesh of the node it copies.</summary>
        public static void ApplyCloning(MachineTree machineTree, Clonings clonings)
        {
            if (clonings == null)
                return;
            foreach (var pair in clonings)
            {
                if (pair.Key is MeshNode clone && pair.Value is MeshNode source && clone.Mesh.Value == null)
                    clone.Mesh = source.Mesh;
            }
        }

        private static void SetDefaultMesh(IEnumerable<MeshNode> nodes, ICollection<Meshf> meshes)
        {
            if (meshes.Count != 1)
                return;
            var mesh = meshes.First();
            foreach (var node in nodes)
            {
                if (node.Mesh.Value == null)
                    node.Mesh = new Serializable<Meshf>(mesh);
            }
        }
    }
}

namespace MeldeRix.CNCSim
{
    /// <summary>A gouge or excess found on a machine stock chunk when comparing it with its target.</summary>
    public class GougeReport : IDisposable
    {
        public float GougeSize { get; set; }
        public Vectorf Position { get; set; }
        public int SimulationToolId { get; set; }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// What the simulation engine knows of a machine node: its name, local (base) and world
    /// matrices and whether it hangs in a simulator's machine. Every engine node is a machine tree
    /// <see cref="Node"/>; world matrix = parent's world matrix * base matrix * axis motion.
    /// </summary>
    [Serializable]
    public abstract class MachineItemNode : IDisposable
    {
        private static int lastEngineId;

        private TransformationMatrixManaged baseMatrix;
        private bool isDummyNode;
        [NonSerialized]
        private Simulator simulator;

        internal MachineItemNode()
        {
            EngineId = Interlocked.Increment(ref lastEngineId);
        }

        /// <summary>Numeric handle, unique within a simulator.</summary>
        public int EngineId { get; internal set; }

        public abstract string Name { get; set; }

        public Node Parent { get; internal set; }

        /// <summary>The node's own transformation relative to its parent, without axis motion.</summary>
        public TransformationMatrixManaged BaseMatrix
        {
            get { return baseMatrix ?? GetDefaultBaseMatrix(); }
            set { baseMatrix = value; }
        }

        /// <summary>Base matrix followed by the axis motion.</summary>
        public TransformationMatrixManaged LocalMatrix
        {
            get
            {
                var motion = GetMotionMatrix();
                return motion == null ? MatrixMath.Copy(BaseMatrix) : MatrixMath.Multiply(BaseMatrix, motion);
            }
        }

        public TransformationMatrixManaged GlobalMatrix
        {
            get { return Parent == null ? LocalMatrix : MatrixMath.Multiply(Parent.GlobalMatrix, LocalMatrix); }
        }

        /// <summary>True while the node hangs (directly or through its parents) in a simulator's machine.</summary>
        public bool IsAttachedToSimulator
        {
            get
            {
                if (IsDisposed)
                    return false;
                MachineItemNode top = this;
                while (top.Parent != null)
                    top = top.Parent;
                return top.simulator != null;
            }
        }

        public bool IsDisposed { get; private set; }

        public bool GetIsDummyNode() => isDummyNode;

        /// <summary>Marks the node as a stand-in for a mounting entity the machine does not have.</summary>
        public void SetIsDummyNode() => isDummyNode = true;

        protected virtual TransformationMatrixManaged GetDefaultBaseMatrix() => new TransformationMatrixManaged();

        /// <summary>The axis motion after the base matrix, or null for nodes that do not move.</summary>
        protected virtual TransformationMatrixManaged GetMotionMatrix() => null;

        internal void SetSimulator(Simulator owner) => simulator = owner;

        internal void ResetCopiedState()
        {
            Parent = null;
            simulator = null;
        }

        /// <summary>Takes the node out of its parent.</summary>
        public void Dispose()
        {
            if (IsDisposed)
                return;
            Parent?.RemoveChild((Node)this);
            simulator = null;
            IsDisposed = true;
        }
    }

    public enum IncrementalChunkDetectionMode
    {
        Disabled,
        Enabled,
    }

    /// <summary>Simulator switches; the stand-in only does kinematics, whatever they say.</summary>
    public class SimulatorOptions
    {
        public bool IsCollisionCheckingEnabled { get; set; } = true;
        public bool IsCuttingEnabled { get; set; } = true;
        public bool IsAdditiveEnabled { get; set; }
        public float MaxMoveLength { get; set; } = float.MaxValue;
        public float MaxMoveAngle { get; set; } = float.MaxValue;
        public TimeSpan SpindleModeChangeMinimumAnimationTime { get; set; }
        public bool SynchronizeVisualAxis { get; set; }
        public IncrementalChunkDetectionMode IncrementalChunkDetectionMode { get; set; } = IncrementalChunkDetectionMode.Enabled;
    }

    /// <summary>
    /// The machine simulation engine, kinematics only: it works on its own copy of the machine
    /// tree it is initialized with (so moving and re-mounting never touch the caller's tree),
    /// sets axis values, mounts nodes elsewhere and answers node queries. No collision checking,
    /// no cutting.
    /// </summary>
    public class Simulator : IDisposable
    {
        private readonly List<MachineItemNode> nodes = new List<MachineItemNode>();
        private int lastEngineId;
        private long setAxesCalls;
        private long axisValuesSet;
        private long mounts;

        public Simulator()
        {
            NodeFactory = new NodeFactory(this);
        }

        public SimulatorOptions Options { get; } = new SimulatorOptions();

        public NodeFactory NodeFactory { get; }

        /// <summary>Root of the simulator's copy of the machine; null before InitializeMachine.</summary>
        public Node Root { get; private set; }

        public bool IofFlavour { get; private set; }

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Takes a copy of the machine tree and makes the node cache serve it. The last two flags
        /// (kinematics only, no meshes) change nothing: the stand-in never does more.
        /// </summary>
        public void InitializeMachine(NodeCache nodeCache, MachineTree machineTree, bool iofFlavour,
            bool kinematicsOnly, bool withoutMeshes)
        {
            ThrowIfDisposed();
            if (machineTree == null)
                throw new ArgumentNullException(nameof(machineTree));
            Root?.SetSimulator(null);
            nodes.Clear();
            lastEngineId = 0;
            IofFlavour = iofFlavour;
            Root = machineTree.Root.CloneTree();
            Root.SetSimulator(this);
            foreach (var node in Root.GetSelfAndDescendants())
                Register(node);
            nodeCache?.Reset(this);
        }

        internal void Register(MachineItemNode node)
        {
            node.EngineId = ++lastEngineId;
            nodes.Add(node);
        }

        /// <summary>Every node of the machine copy and every node made by <see cref="NodeFactory"/>.</summary>
        public IEnumerable<MachineItemNode> GetAllNodes() => nodes.Where(x => !x.IsDisposed).ToList();

        public IEnumerable<MachineItemNode> GetAllNodes(Func<MachineItemNode, bool> predicate)
        {
            return nodes.Where(x => !x.IsDisposed && predicate(x)).ToList();
        }

        public IEnumerable<MachineItemNode> GetNodesByName(string name) => GetAllNodes(x => x.Name == name);

        public MachineItemNode GetNodeById(int id)
        {
            return nodes.FirstOrDefault(x => x.EngineId == id && !x.IsDisposed)
                ?? throw new KeyNotFoundException("The simulator has no node " + id + ".");
        }

        /// <summary>The machine node with the name that can be mounted somewhere, or null.</summary>
        public MachineItemNode TryGetMountingEntity(string name)
        {
            return GetAllNodes(x => x.Name == name && !x.GetIsDummyNode())
                .OrderByDescending(x => x.IsAttachedToSimulator)
                .FirstOrDefault();
        }

        /// <summary>Hangs the mounting entity under the target, keeping its base matrix.</summary>
        public void Mount(MountInfo mountInfo)
        {
            ThrowIfDisposed();
            if (mountInfo == null)
                throw new ArgumentNullException(nameof(mountInfo));
            var entity = (Node)mountInfo.MountingEntity;
            if (!mountInfo.IsMounted)
            {
                mountInfo.OriginalParent = entity.Parent;
                mountInfo.IsMounted = true;
            }
            ((Node)mountInfo.Target).AddChild(entity);
            ++mounts;
        }

        /// <summary>Takes the mounting entity off its target and back under its former parent, if it had one.</summary>
        public void Unmount(MountInfo mountInfo)
        {
            ThrowIfDisposed();
            if (mountInfo == null)
                throw new ArgumentNullException(nameof(mountInfo));
            if (!mountInfo.IsMounted)
                return;
            var entity = (Node)mountInfo.MountingEntity;
            entity.Parent?.RemoveChild(entity);
            mountInfo.OriginalParent?.AddChild(entity);
            mountInfo.OriginalParent = null;
            mountInfo.IsMounted = false;
        }

        internal void CountSetAxes(int valueCount)
        {
            ++setAxesCalls;
            axisValuesSet += valueCount;
        }

        public void ResetPerformanceInfo()
        {
            setAxesCalls = 0;
            axisValuesSet = 0;
            mounts = 0;
        }

        public string GetPerformanceInfo()
        {
            return string.Format(CultureInfo.InvariantCulture, "Nodes: {0}; SetAxes calls: {1}; axis values set: {2}; mounts: {3}",
                nodes.Count(x => !x.IsDisposed), setAxesCalls, axisValuesSet, mounts);
        }

        public void Dispose()
        {
            if (IsDisposed)
                return;
            Root?.SetSimulator(null);
            Root = null;
            nodes.Clear();
            IsDisposed = true;
        }

        private void ThrowIfDisposed()
        {
            if (IsDisposed)
                throw new ObjectDisposedException(nameof(Simulator));
        }
    }

    /// <summary>Makes extra nodes known to a simulator (not yet hanging anywhere).</summary>
    public class NodeFactory
    {
        private readonly Simulator simulator;

        internal NodeFactory(Simulator simulator)
        {
            this.simulator = simulator;
        }

        public TransformationNode CreateTransformNode()
        {
            var node = new TransformationNode("transform");
            simulator.Register(node);
            ((Node)node).Id = "transform" + node.EngineId;
            return node;
        }
    }

    /// <summary>Mounting of one node (the mounting entity) under another (the target).</summary>
    public class MountInfo
    {
        public MountInfo(MachineItemNode mountingEntity, MachineItemNode target)
        {
            MountingEntity = mountingEntity ?? throw new ArgumentNullException(nameof(mountingEntity));
            Target = target ?? throw new ArgumentNullException(nameof(target));
        }

        public MachineItemNode MountingEntity { get; }

        public MachineItemNode Target { get; private set; }

        public bool IsMounted { get; internal set; }

        internal Node OriginalParent { get; set; }

        /// <summary>Changes the target; takes effect with the next <see cref="Simulator.Mount"/>.</summary>
        public void UpdateTarget(MachineItemNode target)
        {
            Target = target ?? throw new ArgumentNullException(nameof(target));
        }
    }

    /// <summary>Finds a simulator's nodes by name and turns streamed axis values into engine ones.</summary>
    public class NodeCache : IDisposable
    {
        private Simulator simulator;
        private Dictionary<string, AxisNode> axes;

        public NodeCache(Simulator simulator)
        {
            this.simulator = simulator ?? throw new ArgumentNullException(nameof(simulator));
        }

        internal void Reset(Simulator owner)
        {
            simulator = owner;
            axes = null;
        }

        /// <summary>The node with the name, preferring one that hangs in the machine; null if none.</summary>
        public MachineItemNode GetNodeByName(string name)
        {
            ThrowIfDisposed();
            return simulator.GetNodesByName(name).OrderByDescending(x => x.IsAttachedToSimulator).FirstOrDefault();
        }

        /// <summary>Pairs each value with the axis node of its name; values of unknown axes are dropped.</summary>
        public IReadOnlyDictionary<AxisNode, float> ConvertAxisValuesCancelOperation(IEnumerable<AxisValue> axisValues)
        {
            ThrowIfDisposed();
            if (axes == null)
            {
                axes = new Dictionary<string, AxisNode>();
                foreach (var axis in simulator.GetAllNodes().OfType<AxisNode>())
                {
                    if (!axes.ContainsKey(axis.Name))
                        axes.Add(axis.Name, axis);
                }
            }
            var result = new Dictionary<AxisNode, float>();
            foreach (var axisValue in axisValues)
            {
                if (axes.TryGetValue(axisValue.Name, out var axis))
                    result[axis] = axisValue.Value;
            }
            return result;
        }

        public void Dispose()
        {
            simulator = null;
            axes = null;
        }

        private void ThrowIfDisposed()
        {
            if (simulator == null)
                throw new ObjectDisposedException(nameof(NodeCache));
        }
    }
}
