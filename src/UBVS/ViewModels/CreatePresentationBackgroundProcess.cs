/*
 * Builds a self-extracting presentation archive in the background. It gathers the runtime files
 * the standalone simulator needs, writes a compressed API log and the simulation settings to
 * temporary files, and compiles a small launcher executable. All of these, plus in-memory
 * dependencies, are packed into one archive. Run estimates a total step count up front from file
 * sizes and move counts, then advances NumProcessStepsCompleted as each piece is added, which
 * drives the inherited Progress percentage. The archive is built at a temporary path and copied to
 * the chosen destination only after packing finishes, and IsInterrupted is checked between stages.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.CSharp;
using MeldeRix;
using MeldeRix.Streaming;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using MeldeRixSFX;
using UBVS.App;
using UBVS.App.Standalone;
using UBVS.Model;
using UbvsResources;
using UBVS.Model.SimStreamData;
using VELDEREL.Model;

namespace UBVS.ViewModels
{
    public class CreatePresentationBackgroundProcess : RunnableBackgroundProcess
    {
        /// <summary>
        /// Bare file names resolved through UbvsAssemblyResolver.LookupDependency. If one cannot be
        /// found, archive creation stops with FileNotFoundException. The only exception is the
        /// satellite resources assembly, which is looked up under the current UI culture's
        /// subfolder and is skipped when it is absent.
        /// </summary>
        private static readonly string[] filesRequiredForPresentation = new string[]
        {
            "ActiproSoftware.DataGrid.Contrib.Wpf.dll",
            "ActiproSoftware.Docking.Wpf.dll",
            "ActiproSoftware.Editors.Interop.DataGrid.Wpf.dll",
            "ActiproSoftware.Editors.Wpf.dll",
            "ActiproSoftware.Grids.Wpf.dll",
            "ActiproSoftware.Ribbon.Wpf.dll",
            "ActiproSoftware.Shared.Wpf.dll",
            "mwCNCSim.dll",
            "mwCNCSimVisualization.dll",
            "mwCNCSimInterpolationUtil.dll",
            "mwEntities.dll",
            "mwInterop.dll",
            "mwJobSetup.dll",
            "mwManagedUtil.dll",
            "mwMSimCollisionChecker.dll",
            "mwSimStreamManager.dll",
            "mwUtil.dll",
            "mwVisualization.dll",
            "MDESEquipment.dll",
            "mwSupport.lic",
            "mwVerifier.dll",
            "OpenTK.dll",
            "OpenTK.GLControl.dll",
            "System.Windows.Interactivity.dll",
            "UBVS.dll",
            "UbvsResources.dll",
            "UbvsResources.resources.dll"
        };

        /// <summary>
        /// Packed only when the resolver finds them; a missing entry is skipped without error.
        /// </summary>
        private static readonly string[] optionalFilesForPresentation = new string[]
        {
            "UBVS.ini",
            "mwCNCSim.ini",
            "VerifierEngine.ini"
        };

        /// <summary>
        /// Final destination of the archive; its file name also determines the in-archive names of
        /// the log and the launcher.
        /// </summary>
        private readonly string archiveFilePath;
        private readonly DataProvider dataProvider;
        /// <summary>
        /// Estimated total work in mixed units (file bytes plus weighted move counts plus fixed
        /// constants). It must be set before NumProcessStepsCompleted is assigned, because the
        /// setter divides by it.
        /// </summary>
        private long numProcessSteps;
        /// <summary>
        /// Running count toward numProcessSteps; write it only through the property so Progress
        /// stays in step.
        /// </summary>
        private long numProcessStepsCompleted;

        /// <summary>
        /// Nothing is read or created here; all work happens in Run.
        /// </summary>
        public CreatePresentationBackgroundProcess(
            IMainViewModel mainViewModel,
            DataProvider dataProvider,
            string filePath)
            : base(mainViewModel, MainWindowXaml.BottomBarCreatePresentationBackgroundProcess_Description)
        {
            archiveFilePath = filePath;
            this.dataProvider = dataProvider;
        }

        /// <summary>
        /// Prefixes the name with the current UI culture's subfolder. For example, with culture
        /// "de-DE", "UbvsResources.resources.dll" becomes "de-DE\UbvsResources.resources.dll". The
        /// same helper names the entry inside the archive, so the lookup path and the packed path
        /// match.
        /// </summary>
        private static string GetPathWithCultureName(string fileName)
        {
            string res = fileName;
            string threadCulture = System.Threading.Thread.CurrentThread.CurrentUICulture.ToString();
            // The invariant culture's name is empty, and in that case the bare file name is
            // returned unchanged.
            if (threadCulture != "")
            {
                res = threadCulture + "\\" + fileName;
            }
            return res;
        }

        /// <summary>
        /// Resolves every required and optional file to a FileInfo, required ones first. Their
        /// Length values feed both the total step estimate and the per-file progress increments in
        /// Run.
        /// </summary>
        private static List<FileInfo> GetFilesForArchive()
        {
            List<FileInfo> filesInfo = new List<FileInfo>();

            foreach (string fileName in filesRequiredForPresentation)
            {
                string fileToLookUp = fileName;
                // Only the satellite resources assembly lives in a culture subfolder, so only its
                // lookup is redirected.
                if (fileName.Contains(".resources.dll"))
                {
                    fileToLookUp = GetPathWithCultureName(fileName);
                }
                string fullName;
                if (UbvsAssemblyResolver.LookupDependency(fileToLookUp, out fullName))
                {
                    filesInfo.Add(new FileInfo(fullName));
                }
                else if (!fileToLookUp.Contains(".resources.dll"))
                {
                    // the resource dlls are not required. they may fail to be found since
                    // the thread's culture may have been changed
                    throw new FileNotFoundException("File " + fileToLookUp +
                                                    " required for self extracting archive could not be found.");
                }
            }

            // Optional files are appended after the required ones and never cause an exception.
            foreach (string fileName in optionalFilesForPresentation)
            {
                string fullName;
                if (UbvsAssemblyResolver.LookupDependency(fileName, out fullName))
                {
                    filesInfo.Add(new FileInfo(fullName));
                }
            }

            return filesInfo;
        }

        public override void Run()
        {
            ExecuteAction(
                () =>
                {
                    // Resolving files first means a missing required file aborts before any
                    // temporary file is created.
                    List<FileInfo> filesInfo = GetFilesForArchive();

                    // Estimate the maximum output file size in steps
                    const long creatingInputFileSteps = 9000;
                    // Widened to long before multiplying, so large move counts do not overflow
                    // int. For example, 200 verify moves plus 300 machine moves give 500 × 1000 =
                    // 500,000 steps. The log callback later scales this value by its reported
                    // progress.
                    long writingApiLogSteps = ((long) dataProvider.VerifyOperations.NumMoves
                                               + (long) dataProvider.MachineOperations.NumMoves)*1000;
                    // Widened the same way. This estimate is only used to advance progress after
                    // the log has been written.
                    long writingApiLogIndexSteps =
                        ((long) dataProvider.VerifyOperations.NumMoves + (long) dataProvider.MachineOperations.NumMoves)*50;
                    const long createUBVSExecutableSteps = 5000;
                    // Measured in bytes of the in-memory dependencies, matching the per-item
                    // increments added in the last packing loop.
                    long packingUBVSExecutableSteps = PresentationDependencies.Dependencies.Sum(
                        file => file.Data.Length);
                    const long packagingSteps = 1;

                    // File bytes and weighted constants are summed into one scale. The fixed
                    // constants alone contribute 9000 + 5000 + 1 = 14,001, so the divisor in the
                    // property setter is not zero.
                    numProcessSteps = filesInfo.Sum(file => file.Length)
                                      + writingApiLogSteps
                                      + writingApiLogIndexSteps
                                      + creatingInputFileSteps
                                      + createUBVSExecutableSteps
                                      + packingUBVSExecutableSteps
                                      + packagingSteps;
                    // Reset through the property so Progress starts from 0 before the log callback
                    // begins assigning absolute values.
                    NumProcessStepsCompleted = 0;

                    // Entry names are derived from the destination's file name. For "demo.exe",
                    // the log entry is "demo.apilog" and the launcher entry is
                    // "demo.simulator.exe".
                    string apilogFile = Path.ChangeExtension(Path.GetFileName(archiveFilePath), ".apilog");
                    string uBvsExecutableFile = Path.ChangeExtension(Path.GetFileName(archiveFilePath),
                                                                     ".simulator.exe");

                    // Names the launcher entry as the post-extract command and passes the log's
                    // entry name as its single argument, so both names must match the AddFile
                    // aliases used below.
                    SelfExtractingArchiveMetaData metaData = new SelfExtractingArchiveMetaData
                                                             {
                                                                 DialogTitle =
                                                                     UbvsResources.Dialogs.DialogPresentationExtractionProgress_Title,
                                                                 DialogText =
                                                                     UbvsResources.Dialogs.DialogPresentationExtractionProgress_Message,
                                                                 PostExtractCommand = uBvsExecutableFile,
                                                                 PostExtractCommandArgs = new[] {apilogFile}
                                                             };

                    // The archive is written to a temporary path first, so the destination is
                    // replaced only after packing succeeds.
                    string tempArchiveFilePath = TempFileRegister.GetRandomTempFileName(".exe");
                    using (TempFileRegister tempFiles = new TempFileRegister()) // delete files when done.
                    {
                        try
                        {
                            // The temp archive is registered before the pack is constructed, so
                            // a constructor that throws leaves no file behind either.
                            tempFiles.RegisterFile(tempArchiveFilePath);
                            using (
                                SelfExtractingArchive pack = new SelfExtractingArchive(tempArchiveFilePath,
                                                                                       metaData,
                                                                                       UbvsIniParams.BuildDebugPresentations)
                                )
                            {
                                string tempApilogFileName = TempFileRegister.GetRandomTempFileName(".apilog");
                                // Registered before it is written, so a failed write leaves no
                                // file behind; tempFiles deletes it only when this block is left.
                                tempFiles.RegisterFile(tempApilogFileName);
                                // The nested usings close the deflate stream and the file before
                                // pack.AddFile reads the log, so the compressed data is complete
                                // on disk.
                                using (
                                    FileStream fs = File.Open(tempApilogFileName, FileMode.Create))
                                using (Stream zipFileStream = new DeflateStream(fs, CompressionMode.Compress))
                                {
                                    ApiLogWriter apiLogWriter = new ApiLogWriter(zipFileStream);
                                    // This step must run first: its callback assigns an absolute
                                    // value, which would overwrite any progress accumulated by an
                                    // earlier stage.
                                    dataProvider.ApiLog.Process(
                                        apiLogWriter,
                                        progress =>
                                        {
                                            // Scales the log budget by the reported fraction. For
                                            // example, 0.5 × 500,000 sets 250,000 completed steps.
                                            NumProcessStepsCompleted =
                                                (long) (writingApiLogSteps*progress);
                                            // Reports false once the process is interrupted.
                                            return !IsInterrupted;
                                        });
                                }

                                // Stored under the name given to PostExtractCommandArgs, not under
                                // the random temporary name.
                                pack.AddFile(tempApilogFileName, apilogFile);
                                // The index estimate is added as one lump once the log has been
                                // packed.
                                NumProcessStepsCompleted += writingApiLogIndexSteps;

                                // Returning here disposes the pack and the temporary files and
                                // skips the copy, so the destination is left as it was.
                                if (IsInterrupted) return;

                                //Create exe that can open presentation
                                string tempUBvsExecutableFile = TempFileRegister.GetRandomTempFileName(".exe");
                                tempFiles.RegisterFile(tempUBvsExecutableFile);
                                // Compiles the launcher directly into a registered temporary file;
                                // compile errors surface as InvalidOperationException.
                                CreateUBVSExecutable(tempUBvsExecutableFile);
                                pack.AddFile(tempUBvsExecutableFile, uBvsExecutableFile);
                                NumProcessStepsCompleted += createUBVSExecutableSteps;

                                if (IsInterrupted) return;

                                string tempTrajectoryFile = TempFileRegister.GetRandomTempFileName(".xml");
                                tempFiles.RegisterFile(tempTrajectoryFile);

                                // Writes the simulation parameters to a temporary XML file, which
                                // is stored under the fixed settings name from WelrivikPathInfo.
                                SimulationSettingsSaveInteraction.WriteSimulationParameters(dataProvider,
                                                                                            tempTrajectoryFile);
                                pack.AddFile(tempTrajectoryFile, WelrivikPathInfo.XmlSettingsFileName);
                                NumProcessStepsCompleted += creatingInputFileSteps;

                                if (IsInterrupted) return;

                                foreach (FileInfo fileInfo in filesInfo)
                                {
                                    // Entries are stored by bare name, except the resources
                                    // assembly, which keeps its culture subfolder to match how it
                                    // was looked up.
                                    string alias = fileInfo.Name;
                                    if (fileInfo.Name.Contains(".resources.dll"))
                                    {
                                        alias = GetPathWithCultureName(fileInfo.Name);
                                    }
                                    pack.AddFile(fileInfo.FullName, alias);
                                    // Progress here is counted in bytes, the same unit used for
                                    // these files in the total estimate.
                                    NumProcessStepsCompleted += fileInfo.Length;
                                    if (IsInterrupted) return;
                                }

                                // These come from memory rather than disk and are added after all
                                // disk files.
                                foreach (InMemoryFile memoryFile in PresentationDependencies.Dependencies)
                                {
                                    pack.AddFile(memoryFile.Data, memoryFile.Name);
                                    NumProcessStepsCompleted += memoryFile.Data.Length;
                                }
                            }
                        }
                        catch (SelfExtractingArchive.CompileException)
                        {
                            // Only the pack's compile failure is converted to a localized message;
                            // other exceptions propagate unchanged.
                            throw new InvalidOperationException(UbvsResources.Dialogs.ErrorCouldNotCreateSelfExtractingArchive_Message);
                        }

                        // Overwrites any existing file at the destination; the temporary archive
                        // itself is cleaned up with the other registered files.
                        File.Copy(tempArchiveFilePath, archiveFilePath, true);

                        // With debug presentations enabled, the symbol file beside the temporary
                        // archive is copied next to the destination, keeping its random temporary
                        // name.
                        if (UbvsIniParams.BuildDebugPresentations)
                        {
                            // The pdb sits beside the temporary exe and differs from it only in
                            // extension; it is registered so it is removed along with the other
                            // temporary files.
                            string pdbFile = Path.ChangeExtension(tempArchiveFilePath, "pdb");
                            tempFiles.RegisterFile(pdbFile);
                            string destFile = Path.Combine(Path.GetDirectoryName(archiveFilePath),
                                                           Path.GetFileName(pdbFile));
                            File.Copy(pdbFile, destFile, true);
                        }

                        // Forces 100%, because several parts of the estimate are fixed guesses and
                        // need not add up to the total exactly.
                        NumProcessStepsCompleted = numProcessSteps;
                    }
                });
        }

        /// <summary>
        /// Generates and compiles a tiny Windows executable whose Main forwards its arguments to
        /// StandaloneProgram.Main. If that call throws, the generated code writes the exception to
        /// Trace, shows a localized error box and returns 1.
        /// </summary>
        private void CreateUBVSExecutable(string filePath)
        {
            // Use the csc compiler version appropriate for the current framework
#pragma warning disable 612,618
            string compilerVersion = "v" + Environment.Version.Major + "." + Environment.Version.Minor;
#pragma warning restore 612,618
            CSharpCodeProvider compiler = new CSharpCodeProvider(new Dictionary<string, string>
            {
                {"CompilerVersion", compilerVersion}
            });

            // References the assemblies that define StandaloneProgram and Win32, plus System.dll,
            // because the generated source calls into both types.
            CompilerParameters compilerParams = new CompilerParameters(new[]
                                                                       {
                                                                           typeof (StandaloneProgram).Assembly.Location,
                                                                           typeof (Win32).Assembly.Location,
                                                                           "System.dll"
                                                                       }, GetType().FullName)
                                                {
                                                    // The winexe target opens no console window, and the
                                                    // x64 platform fixes the launcher to 64-bit.
                                                    GenerateExecutable = true,
                                                    MainClass = "UBVSPresentation.Program",
                                                    OutputAssembly = filePath,
                                                    GenerateInMemory = false,
                                                    CompilerOptions = "/target:winexe /platform:x64 /d:TRACE"
                                                };

            // The localized message and title are spliced into the source as string literals, and
            // the full type name of StandaloneProgram is spliced in as the call target.
            CompilerResults compileResults = compiler.CompileAssemblyFromSource(compilerParams, new[]
                                                                                                {
                                                                                                    "using System;" +
                                                                                                    "using System.Diagnostics;" +
                                                                                                    "using MeldeRix.Util;" +
                                                                                                    "namespace UBVSPresentation " +
                                                                                                    "{public class Program " +
                                                                                                    "{[STAThread]" +
                                                                                                    "public static int Main(string[] args)" +
                                                                                                    "{" +
                                                                                                    "try" +
                                                                                                    "{" +
                                                                                                    "return " +
                                                                                                    typeof (
                                                                                                        StandaloneProgram
                                                                                                        ).FullName +
                                                                                                    ".Main(args);" +
                                                                                                    "}" +
                                                                                                    "catch (Exception ex)" +
                                                                                                    "{" +
                                                                                                    "Trace.WriteLine(ex.ToString());" +
                                                                                                    "Win32.MessageBox(IntPtr.Zero, " +
                                                                                                    "\"" +
                                                                                                    UbvsResources.Dialogs.
                                                                                                    ErrorUnexpected_Message +
                                                                                                    "\", " +
                                                                                                    "\"" +
                                                                                                    UbvsResources.Dialogs.
                                                                                                    ErrorDialogException_Title +
                                                                                                    "\", " +
                                                                                                    "Win32.MessageBoxButtons.MB_OK | Win32.MessageBoxIcon.MB_ICONERROR);" +
                                                                                                    "return 1;" +
                                                                                                    "}" +
                                                                                                    "}}}"
                                                                                                });

            // When there are errors, the loop writes the first one, with its line number, to the
            // debug window and then throws, so any later errors are not logged.
            if (compileResults.Errors.HasErrors)
            {
                foreach (var error in compileResults.Errors)
                {
                    var err = error as CompilerError;
                    DebugWin.WriteLine(GetType().Name);
                    DebugWin.FormatLine("line {0} :: {1}", err.Line, err.ErrorText);
                    throw new InvalidOperationException(UbvsResources.Dialogs.ErrorCouldNotCreatePresentation_Message);
                }
            }
        }

        /// <summary>
        /// Every assignment recomputes Progress, and the increments in Run all go through this
        /// property.
        /// </summary>
        private long NumProcessStepsCompleted
        {
            get { return numProcessStepsCompleted; }
            set
            {
                numProcessStepsCompleted = value;
                // Multiplies before dividing so integer division keeps precision. For example,
                // 50,000 of 200,000 steps gives 100 × 50,000 / 200,000 = 25.
                Progress = (int) (100*value/numProcessSteps);
            }
        }
    }
}
