// Stand-in for the vendor kernel's helpers the view models use (MeldeRix, MeldeRix.Util, MeldeRix.Util.Profiling, MeldeRix.Util.Extensions, MeldeRix.Misc, MeldeRix.Rendering.Toolpath, MWManagedUtil): dispatching, caches, temp files, update queues, toolpath analysis options, report events, ini files, profiling records, STL files, Win32 calls and the text loggers of the stream; all with real behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using MeldeRix.Rendering.Toolpath;
using MeldeRix.Util;

namespace MeldeRix
{
    /// <summary>A report item raised by a simulation at a position.</summary>
    public class ReportEventArgs : EventArgs
    {
        public ReportEventArgs(SimulationPosition simulationPosition, ReportItem reportItem)
        {
            SimulationPosition = simulationPosition;
            ReportItem = reportItem;
        }

        public SimulationPosition SimulationPosition { get; }

        public ReportItem ReportItem { get; }
    }

    /// <summary>A run of moves (From..To, inclusive) with the same colliding pairs; ordered by From, To, then the pairs.</summary>
    public class CollisionMoveInterval : IComparable<CollisionMoveInterval>
    {
        public CollisionMoveInterval(int from, int to, IEnumerable<Tuple<MachinePart, MachinePart>> collisionPairs)
        {
            From = from;
            To = to;
            CollisionPairs = (collisionPairs ?? Enumerable.Empty<Tuple<MachinePart, MachinePart>>()).ToList();
        }

        public int From { get; }

        public int To { get; }

        public IReadOnlyList<Tuple<MachinePart, MachinePart>> CollisionPairs { get; }

        public int CompareTo(CollisionMoveInterval other)
        {
            if (other == null)
                return 1;
            int result = From.CompareTo(other.From);
            if (result == 0)
                result = To.CompareTo(other.To);
            if (result == 0)
                result = CollisionPairs.Count.CompareTo(other.CollisionPairs.Count);
            for (int i = 0; result == 0 && i < CollisionPairs.Count; ++i)
            {
                result = CollisionPairs[i].Item1.CompareTo(other.CollisionPairs[i].Item1);
                if (result == 0)
                    result = CollisionPairs[i].Item2.CompareTo(other.CollisionPairs[i].Item2);
            }
            return result;
        }

        public override string ToString() => string.Format("{0}-{1}: {2}", From, To, string.Join(", ", CollisionPairs.Select(p => p.Item1 + "/" + p.Item2)));
    }

    /// <summary>Binary and ASCII STL files of meshes (the kernel's obfuscated mesh file helper).</summary>
    public static class __nce299e4a9e97d72270e12ead
    {
        /// <summary>Writes the mesh as binary STL.</summary>
        public static void WriteSTL(string fileName, Meshf mesh)
        {
            using (var writer = new BinaryWriter(File.Create(fileName)))
            {
                var header = new byte[80];
                var title = Encoding.ASCII.GetBytes("binary STL");
                Array.Copy(title, header, title.Length);
                writer.Write(header);
                writer.Write((uint)mesh.TriangleCount);
                for (int i = 0; i < mesh.TriangleCount; ++i)
                {
                    mesh.GetTriangle(i, out var ia, out var ib, out var ic);
                    Vectorf a = mesh.GetVertex(ia), b = mesh.GetVertex(ib), c = mesh.GetVertex(ic);
                    var u = b - a;
                    var v = c - a;
                    var normal = new Vectorf(u.Y * v.Z - u.Z * v.Y, u.Z * v.X - u.X * v.Z, u.X * v.Y - u.Y * v.X);
                    if (normal.Length > 0)
                        normal = normal / normal.Length;
                    foreach (var p in new[] { normal, a, b, c })
                    {
                        writer.Write(p.X);
                        writer.Write(p.Y);
                        writer.Write(p.Z);
                    }
                    writer.Write((ushort)0);
                }
            }
        }

        /// <summary>Adds the triangles of a binary or ASCII STL file to the mesh.</summary>
        public static void ReadSTL(string fileName, Meshf mesh)
        {
            var bytes = File.ReadAllBytes(fileName);
            if (bytes.Length >= 84)
            {
                var count = BitConverter.ToUInt32(bytes, 80);
                if (84 + 50L * count == bytes.Length)
                {
                    for (int i = 0; i < count; ++i)
                    {
                        int offset = 84 + 50 * i + 12;
                        Vectorf Read(int at) => new Vectorf(BitConverter.ToSingle(bytes, at), BitConverter.ToSingle(bytes, at + 4), BitConverter.ToSingle(bytes, at + 8));
                        mesh.AddTriangle(Read(offset), Read(offset + 12), Read(offset + 24));
                    }
                    return;
                }
            }
            var vertices = new List<Vectorf>();
            foreach (var line in Encoding.ASCII.GetString(bytes).Split('\n'))
            {
                var parts = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 4 && parts[0] == "vertex")
                {
                    vertices.Add(new Vectorf(float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture), float.Parse(parts[3], CultureInfo.InvariantCulture)));
                    if (vertices.Count == 3)
                    {
                        mesh.AddTriangle(vertices[0], vertices[1], vertices[2]);
                        vertices.Clear();
                    }
                }
            }
        }
    }
}

namespace MeldeRix.Util
{
    /// <summary>
    /// Runs actions on a dispatcher per domain, skipping stale ones: while an action of a domain
    /// is queued, a newer one replaces it, so at most one runs per dispatcher turn.
    /// </summary>
    public class SkippingDispatcherTimer
    {
        private readonly Dispatcher dispatcher;

        public SkippingDispatcherTimer()
            : this(Dispatcher.CurrentDispatcher)
        {
        }

        public SkippingDispatcherTimer(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        }

        /// <summary>A queue of one; disposing it drops its queued action.</summary>
        public interface IDomain : IDisposable
        {
        }

        public IDomain CreateNewDomain() => new Domain();

        public void InvokeAsync(IDomain domain, Action action, DispatcherPriority priority)
        {
            var d = (Domain)domain;
            lock (d)
            {
                if (d.IsDisposed)
                    return;
                d.Pending = action;
                if (d.IsScheduled)
                    return;
                d.IsScheduled = true;
            }
            dispatcher.BeginInvoke(priority, new Action(() =>
            {
                Action next;
                lock (d)
                {
                    next = d.IsDisposed ? null : d.Pending;
                    d.Pending = null;
                    d.IsScheduled = false;
                }
                next?.Invoke();
            }));
        }

        private sealed class Domain : IDomain
        {
            public Action Pending;
            public bool IsScheduled;
            public bool IsDisposed;

            public void Dispose()
            {
                lock (this)
                {
                    IsDisposed = true;
                    Pending = null;
                }
            }
        }
    }

    /// <summary>Holds one value together with the state it was computed for.</summary>
    public class ObjectCache<TValue, TState>
    {
        private readonly object sync = new object();
        private bool hasValue;
        private TState state;
        private TValue value;

        public bool HasValueForState(TState forState)
        {
            lock (sync)
                return hasValue && EqualityComparer<TState>.Default.Equals(state, forState);
        }

        public void SetValue(TValue newValue, TState forState)
        {
            lock (sync)
            {
                value = newValue;
                state = forState;
                hasValue = true;
            }
        }

        /// <summary>The cached value; throws when there is none.</summary>
        public TValue Value
        {
            get
            {
                lock (sync)
                {
                    if (!hasValue)
                        throw new InvalidOperationException("The cache holds no value.");
                    return value;
                }
            }
        }

        public void Clear()
        {
            lock (sync)
            {
                hasValue = false;
                value = default(TValue);
                state = default(TState);
            }
        }
    }

    /// <summary>Temporary files, deleted when the register is disposed.</summary>
    public class TempFileRegister : IDisposable
    {
        private readonly List<string> files = new List<string>();

        /// <summary>A new unique path in the temp folder with the extension (".txt" or "txt").</summary>
        public static string GetRandomTempFileName(string extension)
        {
            extension = string.IsNullOrEmpty(extension) ? string.Empty : extension.StartsWith(".") ? extension : "." + extension;
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        }

        public IReadOnlyList<string> Files
        {
            get
            {
                lock (files)
                    return files.ToList();
            }
        }

        public void RegisterFile(string fileName)
        {
            lock (files)
            {
                if (!files.Contains(fileName))
                    files.Add(fileName);
            }
        }

        /// <summary>Deletes the files that can be deleted; files still in use stay.</summary>
        public void Dispose()
        {
            string[] toDelete;
            lock (files)
            {
                toDelete = files.ToArray();
                files.Clear();
            }
            foreach (var file in toDelete)
            {
                try
                {
                    File.Delete(file);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }

    public interface IAsyncUpdateQueue
    {
        /// <summary>Blocks until the update scheduled last has run (or was cancelled).</summary>
        void WaitCurrent();
    }

    /// <summary>
    /// Runs updates one after another on the thread pool. Scheduling an update cancels the token
    /// of the one before, which is then skipped or may stop early.
    /// </summary>
    public class AsyncUpdateQueue : IAsyncUpdateQueue, IDisposable
    {
        private readonly object sync = new object();
        private Task current = Task.CompletedTask;
        private CancellationTokenSource cancellation;
        private bool disposed;

        public void ScheduleUpdate(Action<CancellationToken> update)
        {
            lock (sync)
            {
                if (disposed)
                    throw new ObjectDisposedException(nameof(AsyncUpdateQueue));
                cancellation?.Cancel();
                cancellation = new CancellationTokenSource();
                var token = cancellation.Token;
                current = current.ContinueWith(_ =>
                {
                    if (token.IsCancellationRequested)
                        return;
                    try
                    {
                        update(token);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception e)
                    {
                        ExceptionHandler.GlobalInstance.ReportException(e);
                    }
                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
            }
        }

        public void WaitCurrent()
        {
            Task task;
            lock (sync)
                task = current;
            task.Wait();
        }

        public void Dispose()
        {
            lock (sync)
            {
                if (disposed)
                    return;
                disposed = true;
                cancellation?.Cancel();
            }
        }
    }

    /// <summary>Runs code on the UI thread.</summary>
    public interface IDispatcher
    {
        void InvokeIfRequired(Action action);
        void InvokeIfRequired(Action<object> action, object param);
    }

    /// <summary>Collects exceptions, e.g. from another thread, to throw them later.</summary>
    public class ExceptionCache
    {
        private readonly List<Exception> exceptions = new List<Exception>();

        public void Cache(Exception exception)
        {
            if (exception == null)
                return;
            lock (exceptions)
                exceptions.Add(exception);
        }

        /// <summary>The cached exceptions in order, or null when there are none.</summary>
        public List<Exception> GetCachedExceptions()
        {
            lock (exceptions)
                return exceptions.Count == 0 ? null : exceptions.ToList();
        }
    }

    /// <summary>Raised with the colouring that toolpaths are to be drawn in.</summary>
    public interface IToolpathAnalysisChangedNotifier
    {
        event EventHandler<ToolpathAnalysisChangedEventArgs> Changed;
    }

    /// <summary>Counts live instances of tracked objects by type.</summary>
    public static class InstanceTracker
    {
        private static readonly List<WeakReference> instances = new List<WeakReference>();

        public static void Track(object instance)
        {
            if (instance == null)
                return;
            lock (instances)
                instances.Add(new WeakReference(instance));
        }

        /// <summary>One line per type with its live count; with details, each live instance follows its type.</summary>
        public static string ToString(bool details)
        {
            List<object> alive;
            lock (instances)
            {
                instances.RemoveAll(w => !w.IsAlive);
                alive = instances.Select(w => w.Target).Where(t => t != null).ToList();
            }
            var builder = new StringBuilder();
            foreach (var group in alive.GroupBy(o => o.GetType().FullName).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                builder.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}: {1}", group.Key, group.Count()));
                if (details)
                    foreach (var item in group)
                        builder.AppendLine("    " + item);
            }
            return builder.ToString();
        }
    }

    /// <summary>Window calls of user32.</summary>
    public static class Win32
    {
        public static class MessageBoxButtons
        {
            public const uint MB_OK = 0x0;
            public const uint MB_OKCANCEL = 0x1;
            public const uint MB_YESNO = 0x4;
        }

        public static class MessageBoxIcon
        {
            public const uint MB_ICONERROR = 0x10;
            public const uint MB_ICONWARNING = 0x30;
            public const uint MB_ICONINFORMATION = 0x40;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int GetWindowLong(IntPtr hWnd, int index);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int SetWindowLong(IntPtr hWnd, int index, int newLong);
    }

    /// <summary>Text of stream call arguments: invariant numbers, null as "null", collections in brackets.</summary>
    internal static class CallText
    {
        public static string Format(object value)
        {
            switch (value)
            {
                case null:
                    return "null";
                case string text:
                    return "\"" + text + "\"";
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                case IDictionary dictionary:
                    return "{" + string.Join(", ", dictionary.Keys.Cast<object>().Select(k => Format(k) + ": " + Format(dictionary[k]))) + "}";
                case IEnumerable items:
                    return "[" + string.Join(", ", items.Cast<object>().Select(Format)) + "]";
                default:
                    return value.ToString();
            }
        }
    }
}

namespace MeldeRix.Util.Extensions
{
    public static class TimeSpanEnumerableExtensions
    {
        public static TimeSpan Sum<T>(this IEnumerable<T> source, Func<T, TimeSpan> selector) =>
            source.Aggregate(TimeSpan.Zero, (total, item) => total + selector(item));
    }
}

namespace MeldeRix.Util.Profiling
{
    /// <summary>Calls and times of one profiled scope; times are given in ticks (100 ns).</summary>
    public class ScopeInfo
    {
        public ScopeInfo(string name, long callCount, long totalTicks, long maxTicks)
        {
            Name = name;
            CallCount = callCount;
            TotalDuration = TimeSpan.FromTicks(totalTicks);
            MaxDuration = TimeSpan.FromTicks(maxTicks);
        }

        public string Name { get; }
        public long CallCount { get; }
        public TimeSpan TotalDuration { get; }
        public TimeSpan MaxDuration { get; }
    }

    public static class Profiler
    {
        /// <summary>A table: name (padded to nameWidth), calls, total, share of totalTime, average and maximum in microseconds.</summary>
        public static string FormatScopeInfos(IEnumerable<ScopeInfo> records, TimeSpan totalTime, int nameWidth)
        {
            var builder = new StringBuilder();
            var culture = CultureInfo.InvariantCulture;
            builder.AppendLine(string.Format(culture, "{0} {1,10} {2,14} {3,7} {4,12} {5,12}", "Scope".PadRight(nameWidth), "Calls", "Total [us]", "%", "Avg [us]", "Max [us]"));
            foreach (var record in records)
            {
                double total = record.TotalDuration.Ticks / 10.0;
                double share = totalTime.Ticks > 0 ? 100.0 * record.TotalDuration.Ticks / totalTime.Ticks : 0;
                double average = record.CallCount > 0 ? total / record.CallCount : 0;
                builder.AppendLine(string.Format(culture, "{0} {1,10} {2,14:F3} {3,7:F2} {4,12:F3} {5,12:F3}",
                    (record.Name ?? string.Empty).PadRight(nameWidth), record.CallCount, total, share, average, record.MaxDuration.Ticks / 10.0));
            }
            builder.AppendLine(string.Format(culture, "{0} {1,10} {2,14:F3}", "Total".PadRight(nameWidth), string.Empty, totalTime.Ticks / 10.0));
            return builder.ToString();
        }
    }
}

namespace MeldeRix.Misc
{
    /// <summary>Values of ini files ([section] and key=value lines, ';' or '#' comments).</summary>
    public static class IniFileService
    {
        public static string GetString(string section, string key, string defaultValue, string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return defaultValue;
            string current = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var equals = line.IndexOf('=');
                if (equals > 0 && string.Equals(current, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(equals + 1).Trim();
            }
            return defaultValue;
        }

        /// <summary>1/true/yes/on and 0/false/no/off; anything else gives the default.</summary>
        public static bool GetBool(string section, string key, bool defaultValue, string path)
        {
            var value = GetString(section, key, null, path);
            switch (value?.ToLowerInvariant())
            {
                case "1":
                case "true":
                case "yes":
                case "on":
                    return true;
                case "0":
                case "false":
                case "no":
                case "off":
                    return false;
                default:
                    return defaultValue;
            }
        }
    }
}

namespace MeldeRix.Rendering.Toolpath
{
    /// <summary>What toolpaths are coloured by.</summary>
    public enum ToolpathAnalysisMode
    {
        None,
        Operation,
        Tool,
        FeedRate,
        SegmentLength,
        WCSMatrix,
    }

    /// <summary>The colours of the current mode; only the map of the mode is set.</summary>
    public class ToolpathAnalysisOptions
    {
        public ToolpathAnalysisMode Mode { get; set; }

        /// <summary>Colour by operation index.</summary>
        public Dictionary<int, Color> Operations { get; set; }

        /// <summary>Colour by tool colour index.</summary>
        public Dictionary<int, Color> Tools { get; set; }

        /// <summary>Colour by segment length range.</summary>
        public List<Tuple<Range<float>, Color>> SegmentLengths { get; set; }

        public Dictionary<Streaming.Model.Enums.MoveType, Color> MoveTypes { get; set; }

        public Dictionary<TransformationMatrixManaged, Color> WCSMatrices { get; set; }
    }

    public class ToolpathAnalysisChangedEventArgs : EventArgs
    {
        public ToolpathAnalysisChangedEventArgs(ToolpathAnalysisOptions options)
        {
            Options = options;
        }

        public ToolpathAnalysisOptions Options { get; }
    }
}

namespace MWManagedUtil
{
    /// <summary>Writes every stream call as a line for the test framework (ATF): call number, method and arguments, tab separated.</summary>
    public class WelrivikDataStreamAtfLogger : MeldeRix.SimulationStreamRecorder, IDisposable
    {
        private readonly TextWriter writer;
        private int calls;

        public WelrivikDataStreamAtfLogger(TextWriter writer)
        {
            this.writer = writer ?? throw new ArgumentNullException(nameof(writer));
        }

        protected internal override void Record(string method, params object[] arguments)
        {
            lock (writer)
                writer.WriteLine(string.Join("\t", new[] { (calls++).ToString(CultureInfo.InvariantCulture), method }.Concat(arguments.Select(CallText.Format))));
        }

        public void Dispose() => writer.Flush();
    }
}

namespace MWManagedUtil.Simulation
{
    /// <summary>Writes every stream call as a line: Method(argument, ...).</summary>
    public class SimulationStreamTextWriter : MeldeRix.SimulationStreamRecorder, IDisposable
    {
        private readonly TextWriter writer;

        public SimulationStreamTextWriter(TextWriter writer)
        {
            this.writer = writer ?? throw new ArgumentNullException(nameof(writer));
        }

        protected internal override void Record(string method, params object[] arguments)
        {
            lock (writer)
                writer.WriteLine(method + "(" + string.Join(", ", arguments.Select(CallText.Format)) + ")");
        }

        public void Dispose() => writer.Flush();
    }
}
