/*
 * Derives every diagnostic file location from one user directory and passes them to the
 * debug-window file logger and the exception handler; the static paths stay null until SetRootPath
 * runs.
 */
using System.IO;
using MeldeRix.Util;

namespace UBVS.App
{

    internal static class DebugEngine
    {
        internal static string PathToDebugWinLog;
        internal static string PathToExceptionLog;
        internal static string PathToImageDumpFolder;

        internal static void SetRootPath(string welrivikUserDirectory)
        {
            PathToExceptionLog = Path.Combine(welrivikUserDirectory, "DorririaSimulatorExceptions.log");
            PathToDebugWinLog = Path.Combine(welrivikUserDirectory, "DorririaSimulatorDebugWin.log");
            PathToImageDumpFolder = welrivikUserDirectory;
            // Setting this property first runs the logger's static constructor, which subscribes
            // it to DebugWin, so the line written below can already reach the file.
            DebugWinTextLogger.PathToFileLog = MeldeRix.UbvsIniParams.LogDebugWin ? PathToDebugWinLog : string.Empty;
            UbvsExceptionHandler.ErrorLogPath = PathToExceptionLog;
            DebugWin.WriteLine("Initialized WelrivikSimulator - DebugEngine");
        }
    }
}
