// Stand-in for the vendor kernel's self-extracting archive (MeldeRixSFX): a real one. The added files are zipped into an extractor program, compiled on Dispose, that unpacks them into a temp folder and runs the post-extract command there.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.CSharp;

namespace MeldeRixSFX
{
    /// <summary>What the extractor shows while unpacking and what it runs afterwards (relative to the unpack folder).</summary>
    public class SelfExtractingArchiveMetaData
    {
        public string DialogTitle { get; set; }
        public string DialogText { get; set; }
        public string PostExtractCommand { get; set; }
        public string[] PostExtractCommandArgs { get; set; }
    }

    /// <summary>A file packed from memory.</summary>
    public class InMemoryFile
    {
        public InMemoryFile(string name, byte[] data)
        {
            Name = name;
            Data = data;
        }

        public string Name { get; }
        public byte[] Data { get; }
    }

    /// <summary>The kernel's own files a presentation needs beside the viewer: this assembly.</summary>
    public static class PresentationDependencies
    {
        private static readonly Lazy<InMemoryFile[]> dependencies = new Lazy<InMemoryFile[]>(() =>
        {
            var location = typeof(PresentationDependencies).Assembly.Location;
            return new[] { new InMemoryFile(Path.GetFileName(location), File.ReadAllBytes(location)) };
        });

        public static IEnumerable<InMemoryFile> Dependencies => dependencies.Value;
    }

    /// <summary>
    /// Collects files under their names in the archive; Dispose compiles the extractor with the
    /// files as its payload into the archive path (with a pdb beside it when debugging).
    /// </summary>
    public class SelfExtractingArchive : IDisposable
    {
        private const string PayloadName = "payload.zip";

        private readonly string archiveFilePath;
        private readonly SelfExtractingArchiveMetaData metaData;
        private readonly bool debug;
        private readonly string workFolder;
        private ZipArchive payload;
        private bool disposed;

        public SelfExtractingArchive(string archiveFilePath, SelfExtractingArchiveMetaData metaData, bool debug)
        {
            this.archiveFilePath = archiveFilePath ?? throw new ArgumentNullException(nameof(archiveFilePath));
            this.metaData = metaData ?? new SelfExtractingArchiveMetaData();
            this.debug = debug;
            workFolder = Path.Combine(Path.GetTempPath(), "MeldeRixSFX_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(workFolder);
            payload = new ZipArchive(File.Create(Path.Combine(workFolder, PayloadName)), ZipArchiveMode.Create);
        }

        /// <summary>The extractor program could not be compiled.</summary>
        [Serializable]
        public class CompileException : Exception
        {
            public CompileException(string message)
                : base(message)
            {
            }
        }

        public void AddFile(string sourceFileName, string nameInArchive)
        {
            using (var source = File.OpenRead(sourceFileName))
            using (var target = CreateEntry(nameInArchive))
                source.CopyTo(target);
        }

        public void AddFile(byte[] data, string nameInArchive)
        {
            using (var target = CreateEntry(nameInArchive))
                target.Write(data, 0, data.Length);
        }

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            try
            {
                payload.Dispose();
                payload = null;
                Compile();
            }
            finally
            {
                try
                {
                    Directory.Delete(workFolder, true);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        private Stream CreateEntry(string name)
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(SelfExtractingArchive));
            return payload.CreateEntry(name.Replace('\\', '/'), CompressionLevel.Optimal).Open();
        }

        private void Compile()
        {
            var parameters = new CompilerParameters(new[] { "System.dll", "System.Drawing.dll", "System.Windows.Forms.dll", "System.IO.Compression.dll" }, archiveFilePath, debug)
            {
                GenerateExecutable = true,
                GenerateInMemory = false,
                MainClass = "MeldeRixSFX.Extractor",
                CompilerOptions = "/target:winexe" + (debug ? string.Empty : " /optimize+"),
            };
            parameters.EmbeddedResources.Add(Path.Combine(workFolder, PayloadName));
            using (var compiler = new CSharpCodeProvider())
            {
                var results = compiler.CompileAssemblyFromSource(parameters, ExtractorSource());
                if (results.Errors.HasErrors)
                {
                    var errors = results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => e.Line + ": " + e.ErrorText);
                    throw new CompileException("The extractor could not be compiled: " + string.Join("; ", errors));
                }
            }
        }

        /// <summary>C# 5, for the compiler of the framework.</summary>
        private string ExtractorSource()
        {
            var arguments = string.Join(" ", (metaData.PostExtractCommandArgs ?? new string[0]).Select(a => "\"" + (a ?? string.Empty).Replace("\"", "\\\"") + "\""));
            return new StringBuilder()
                .AppendLine("using System; using System.Diagnostics; using System.Drawing; using System.IO; using System.IO.Compression; using System.Reflection; using System.Windows.Forms;")
                .AppendLine("namespace MeldeRixSFX {")
                .AppendLine("public static class Extractor {")
                .AppendLine("[STAThread] public static int Main(string[] args) {")
                .AppendLine("string target = Path.Combine(Path.GetTempPath(), \"MeldeRixSFX_\" + Guid.NewGuid().ToString(\"N\"));")
                .AppendLine("Form form = new Form(); form.Text = " + Literal(metaData.DialogTitle) + "; form.Width = 420; form.Height = 120;")
                .AppendLine("form.StartPosition = FormStartPosition.CenterScreen; form.FormBorderStyle = FormBorderStyle.FixedDialog; form.ControlBox = false;")
                .AppendLine("Label label = new Label(); label.Text = " + Literal(metaData.DialogText) + "; label.Dock = DockStyle.Fill; label.TextAlign = ContentAlignment.MiddleCenter; form.Controls.Add(label);")
                .AppendLine("try { form.Show(); Application.DoEvents(); Directory.CreateDirectory(target); string root = Path.GetFullPath(target) + Path.DirectorySeparatorChar;")
                .AppendLine("using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(" + Literal(PayloadName) + "))")
                .AppendLine("using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read)) {")
                .AppendLine("foreach (ZipArchiveEntry entry in zip.Entries) { string path = Path.GetFullPath(Path.Combine(target, entry.FullName));")
                .AppendLine("if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || entry.Name.Length == 0) continue;")
                .AppendLine("Directory.CreateDirectory(Path.GetDirectoryName(path));")
                .AppendLine("using (Stream input = entry.Open()) using (Stream output = File.Create(path)) input.CopyTo(output); } } }")
                .AppendLine("finally { form.Close(); }")
                .AppendLine("string command = " + Literal(metaData.PostExtractCommand) + "; if (command.Length == 0) return 0;")
                .AppendLine("ProcessStartInfo info = new ProcessStartInfo(Path.Combine(target, command), " + Literal(arguments) + "); info.WorkingDirectory = target; info.UseShellExecute = false;")
                .AppendLine("using (Process process = Process.Start(info)) { process.WaitForExit(); return process.ExitCode; } } } }")
                .ToString();
        }

        private static string Literal(string text) => "@\"" + (text ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }
}
