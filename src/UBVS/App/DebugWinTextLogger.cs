/*
 * Appends each DebugWin line to the file named by PathToFileLog, subscribing once from the static
 * constructor; a null or empty path turns file output off.
 */
using System;
using System.IO;
using MeldeRix.Util;

namespace UBVS.App
{
    internal static class DebugWinTextLogger
    {
        public static string PathToFileLog { get; set; }

        /// <summary>
        /// Private marker sender for the logger's own failure message; the handler ignores lines
        /// from it, so a failing write cannot loop back through DebugWin without end.
        /// </summary>
        private static readonly object senderIdentifier;

        static DebugWinTextLogger()
        {
            senderIdentifier = new object();
            DebugWin.OnWriteLine += new DebugWin.WriteLineHandler(DebugWin_OnWriteLine);
        }

        private static void DebugWin_OnWriteLine(object sender, string message)
        {
            //prevent stackoverflow when log to file fails
            if (sender == senderIdentifier)
                return;


            //prevent changes during method execution
            var pathToFileLog = PathToFileLog;

            //if not null or empty
            if (!string.IsNullOrEmpty(PathToFileLog))
            {
                // Each message opens, appends to and closes the file, so nothing stays locked
                // between lines; any I/O error is reported back through DebugWin under the marker
                // sender.
                try
                {
                    using (var logFileWriter = new StreamWriter(File.Open(pathToFileLog, FileMode.Append)))
                    {
                        logFileWriter.WriteLine(message);
                    }
                }
                catch (Exception ex)
                {
                    DebugWin.WriteLine(senderIdentifier, "Log to file failed" + ex.Message);
                }
            }
        }
    }
}
