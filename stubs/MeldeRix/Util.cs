// Stand-in for the vendor kernel's (MeldeRix, MeldeRix.Util) utility types: colours, attributes,
// stop watches and the expensive-computation notifications, with real behaviour.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace MeldeRix
{
    /// <summary>Marks a type to be cloned by serialization instead of reflection.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public class StopReflectionAndCloneUsingSerializazionAttribute : Attribute
    {
        public StopReflectionAndCloneUsingSerializazionAttribute(bool stop)
        {
            Stop = stop;
        }

        public bool Stop { get; }
    }

    /// <summary>Sums the time spent in (possibly nested) scopes; only the outermost scope is timed.</summary>
    public class ScopeStopWatchSummary
    {
        private readonly Stopwatch stopwatch = new Stopwatch();
        private int depth;

        public int ScopeCount { get; private set; }

        public TimeSpan Elapsed => stopwatch.Elapsed;

        public void StartScope()
        {
            if (depth++ == 0)
                stopwatch.Start();
            ScopeCount++;
        }

        public void StopScope()
        {
            if (--depth == 0)
                stopwatch.Stop();
        }
    }

    public enum ExpensiveComputationJobType
    {
        Stock,
        Stock_Save,
        Stock_Zoom,
    }

    public class ExpensiveComputationProgressEventArgs : EventArgs
    {
        public ExpensiveComputationJobType Job { get; set; }
        public bool IsUIThread { get; set; }
        public double Progress { get; set; }
        public object Id { get; set; }
    }

    /// <summary>Leaves the expensive area once, on the first Dispose.</summary>
    public abstract class ExpensiveAreaLeaveNotifier : IDisposable
    {
        private bool left;

        protected abstract void DoLeaveExpensiveArea();

        public void Dispose()
        {
            if (left)
                return;
            left = true;
            DoLeaveExpensiveArea();
        }
    }

    public interface IExpensiveComputationHandler
    {
        ExpensiveAreaLeaveNotifier EnterExpensiveArea(bool isUiThread);
        ExpensiveAreaLeaveNotifier EnterExpensiveArea(bool isUiThread, ExpensiveComputationJobType job, object id);
        event EventHandler<ExpensiveComputationProgressEventArgs> ProgressChanged;
    }
}

namespace MeldeRix.Util
{
    /// <summary>A System.Drawing colour that serializes to XML by name or ARGB.</summary>
    [Serializable]
    public struct DrawingColorWrapper : IXmlSerializable, IEquatable<DrawingColorWrapper>
    {
        private System.Drawing.Color color;

        public DrawingColorWrapper(System.Drawing.Color color)
        {
            this.color = color;
        }

        public byte A => color.A;
        public byte R => color.R;
        public byte G => color.G;
        public byte B => color.B;

        public static DrawingColorWrapper FromHtml(string html) => new DrawingColorWrapper(System.Drawing.ColorTranslator.FromHtml(html));

        public static implicit operator DrawingColorWrapper(System.Drawing.Color color) => new DrawingColorWrapper(color);
        public static implicit operator System.Drawing.Color(DrawingColorWrapper wrapper) => wrapper.color;

        public XmlSchema GetSchema() => null;

        public void ReadXml(XmlReader reader)
        {
            var text = reader.ReadElementContentAsString();
            color = text.StartsWith("#") ? System.Drawing.Color.FromArgb(Convert.ToInt32(text.Substring(1), 16)) : System.Drawing.Color.FromName(text);
        }

        public void WriteXml(XmlWriter writer)
        {
            writer.WriteString(color.IsNamedColor ? color.Name : string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", color.A, color.R, color.G, color.B));
        }

        public bool Equals(DrawingColorWrapper other) => color.Equals(other.color);
        public override bool Equals(object obj) => obj is DrawingColorWrapper other && Equals(other);
        public override int GetHashCode() => color.GetHashCode();
    }

    /// <summary>Conversions between System.Drawing and WPF values.</summary>
    public static class TypeConverter
    {
        public static System.Drawing.Color CastToDrawing(this System.Windows.Media.Color color) => System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);

        public static System.Windows.Media.Color CastToWindows(this System.Drawing.Color color) => System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);

        /// <summary>The size in whole pixels (truncated).</summary>
        public static System.Drawing.Size CastToDrawing(System.Windows.Size size) => new System.Drawing.Size((int)size.Width, (int)size.Height);

        public static System.Windows.Size CastToWindows(System.Drawing.Size size) => new System.Windows.Size(size.Width, size.Height);
    }
}

namespace MeldeRix.Util
{
    /// <summary>Debug output, written to the trace listeners.</summary>
    public static class DebugWin
    {
        public delegate void WriteLineHandler(object sender, string message);

        public static event WriteLineHandler OnWriteLine;

        public static void WriteLine(string text) => WriteLine(null, text);

        public static void WriteLine(object sender, string text)
        {
            System.Diagnostics.Trace.WriteLine(text);
            OnWriteLine?.Invoke(sender, text);
        }

        public static void FormatLine(string format, params object[] args) => WriteLine(string.Format(format, args));
    }

    public static class SemaphoreExtensions
    {
        /// <summary>Waits for the semaphore; disposing the result releases it once.</summary>
        public static IDisposable WaitAutoRelease(this System.Threading.SemaphoreSlim semaphore)
        {
            semaphore.Wait();
            int released = 0;
            return new Releaser(() =>
            {
                if (System.Threading.Interlocked.Exchange(ref released, 1) == 0)
                    semaphore.Release();
            });
        }

        private sealed class Releaser : IDisposable
        {
            private readonly Action release;

            public Releaser(Action release)
            {
                this.release = release;
            }

            public void Dispose() => release();
        }
    }

    public static class DisposeHelper
    {
        public static void DisposeAll<T>(this IEnumerable<T> items) where T : IDisposable
        {
            foreach (var item in items)
                item?.Dispose();
        }
    }

    /// <summary>Member names from expressions.</summary>
    public static class MemberName
    {
        public static string For<T>(System.Linq.Expressions.Expression<Func<T>> expression)
        {
            var body = expression.Body is System.Linq.Expressions.UnaryExpression unary ? unary.Operand : expression.Body;
            return ((System.Linq.Expressions.MemberExpression)body).Member.Name;
        }
    }
}

namespace MeldeRix
{
    /// <summary>Crash test hook; the stand-in throws instead of corrupting memory.</summary>
    public static class AccessViolationTest
    {
        public static void CauseAccessViolation() => throw new AccessViolationException("Simulated crash.");
    }
}

namespace MeldeRix.Util.Profiling
{
    /// <summary>Counts how often and how long named scopes run.</summary>
    public class InstalledProfiler
    {
        private static readonly InstalledProfiler instance = new InstalledProfiler();
        private readonly Dictionary<string, (int Count, TimeSpan Time)> scopes = new Dictionary<string, (int, TimeSpan)>();

        public static InstalledProfiler GetInstance() => instance;

        public static IDisposable EnterScope(string name) => new Scope(name);

        public void Reset()
        {
            lock (scopes)
                scopes.Clear();
        }

        public string GetReport()
        {
            lock (scopes)
                return string.Join(Environment.NewLine, scopes.Select(x => string.Format("{0}: {1} x, {2}", x.Key, x.Value.Count, x.Value.Time)));
        }

        private sealed class Scope : IDisposable
        {
            private readonly string name;
            private readonly Stopwatch stopwatch = Stopwatch.StartNew();

            public Scope(string name)
            {
                this.name = name;
            }

            public void Dispose()
            {
                lock (instance.scopes)
                {
                    instance.scopes.TryGetValue(name, out var entry);
                    instance.scopes[name] = (entry.Count + 1, entry.Time + stopwatch.Elapsed);
                }
            }
        }
    }
}
