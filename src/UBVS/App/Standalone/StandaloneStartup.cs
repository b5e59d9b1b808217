/*
 * Runs a UBVS session outside a host application. The constructor builds and initializes a
 * launcher and subscribes to its window-closed event. Launch decompresses a deflate-compressed api
 * log, starts a session and passes the operations through ApiLogReader into the session's setup
 * stream, while a progress dialog follows the compressed read position. Append feeds more logs
 * into that session's appending stream, so Launch must run first. AwaitWindowClosed blocks until
 * the launcher window closes, and Dispose raises a stop flag that the reader's continue callback
 * checks.
 */
using System;
using System.Threading;
using System.IO;
using UBVS;
using MeldeRix;
using MeldeRix.Streaming.Model;
using MeldeRix.Util;
using System.IO.Compression;
using MeldeRix.Streaming;
using UBVS.Model.SimStreamData;

namespace UBVS.App.Standalone
{
    public class StandaloneStartup : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Manual-reset and initially unsignaled, so once the window closes every later
        /// AwaitWindowClosed call returns at once.
        /// </summary>
        private readonly ManualResetEvent windowClosed = new ManualResetEvent(false);
        private ISession session;
        private WindowsProgressDialog progDlg;
        /// <summary>
        /// Read by the reader's continue callback. Launch resets it to false and Dispose sets it to
        /// true.
        /// </summary>
        private bool canStopStream;
        /// <summary>
        /// Compressed length of the log being read, used as the denominator for the progress
        /// percentage.
        /// </summary>
        private long streamLength;

        public StandaloneStartup(bool singleSession, bool enableMessageBoxes)
        {            
            Launcher = new UBVSLauncher();
            Launcher.WindowClosed += MainWindow_Closed;
            Launcher.Init(singleSession, null, enableMessageBoxes);
        }                   

        void MainWindow_Closed(object sender, EventArgs e)
        {
            windowClosed.Set();
        }

        private void Dispose(bool disposing)
        {
            // Set before the early return, so a running read stops at its next callback check
            // whatever the disposing argument is.
            canStopStream = true;

            if (!disposing || Launcher == null)
            {
                return;
            }

            Launcher.Close();
            Launcher.WindowClosed -= MainWindow_Closed;
            // Clearing the launcher turns a second Dispose into a no-op apart from the flag.
            Launcher = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);            
        }

        public IUbvsLauncher Launcher
        {
            get; private set;
        }
        public void Launch( Stream apilog, string xmlPath, string sampleName, Optional<ISessionSetup> sessionSetup, string externalPostSettingsXml = null)
        {
            canStopStream = false;
            // Settings are reloaded on every launch, so each run picks up the current values.
            UbvsIniParams.Reload();
            progDlg = new WindowsProgressDialog(IntPtr.Zero);
            // The observer wraps the compressed stream, so progress counts compressed bytes
            // consumed rather than decompressed output.
            using (ObservableStream observableApilog = new ObservableStream( apilog ))
            using (DeflateStream decompressedApilog = new DeflateStream( observableApilog, CompressionMode.Decompress ) )
            {
                Launcher.MultiSessionData.EventListener = new StandaloneListener();
                // The cast relies on the constructor having assigned a UBVSLauncher.
                session = ((UBVSLauncher)Launcher).StartSession( sessionSetup, externalPostSettingsXml );                
                StandaloneSimulationStream setupStream = new StandaloneSimulationStream( session.GetSetupStream(), xmlPath, sampleName );

                // Reading Length requires a stream that reports its length, such as the FileStream
                // the path overload opens.
                this.streamLength = observableApilog.Length;
                observableApilog.PositionChanged += ObservableStream_PositionChanged;
                progDlg.MaxProgress = 100;
                progDlg.Title = UbvsResources.Dialogs.DialogPresentationNCIProgress_Title;
                // The percent format multiplies by 100 and appends the sign, so 0.0 shows as "0
                // %".
                progDlg.FirstLine = string.Format( UbvsResources.Dialogs.DialogPresentationNCIProgress_Message + " {0:##0 %}", 0.0 );
                progDlg.Show( ProgDlgFlags.NoMinimize | ProgDlgFlags.NoCancel | ProgDlgFlags.NoTime );

                // Process incoming streamed operations
                try
                {
                    // Reads until the log ends or the callback returns false after Dispose.
                    ApiLogReader.Read( decompressedApilog, setupStream, () => { return !canStopStream; });
                }
                finally
                {
                    // The dialog closes even when reading throws.
                    progDlg.Close();
                }
            }
        }

        public void Launch(string apilog, Optional<ISessionSetup> sessionSetup, string externalPostSettingsXml = null)
        {
            // The settings XML is expected next to the log, and the log path doubles as the sample
            // name.
            string xmlPath = Path.Combine( Path.GetDirectoryName( apilog ), WelrivikPathInfo.XmlSettingsFileName );
            using (FileStream apilogFile = File.Open(apilog, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Launch( apilogFile, xmlPath, apilog, sessionSetup, externalPostSettingsXml );
            }
        }

        public void AwaitWindowClosed()
        {
            windowClosed.WaitOne();
        }

        public void Append(Stream apilog)
        {
            // Append only adds to an existing session and cannot start one.
            if( this.session == null )
            {
                throw new InvalidOperationException( "Can't append operations! No session started yet." );
            }

            progDlg = new WindowsProgressDialog(IntPtr.Zero);
            using( ObservableStream observableApilog = new ObservableStream( apilog ) )
            using( DeflateStream decompressedApilog = new DeflateStream( observableApilog, CompressionMode.Decompress ) )
            {
                ISimulationStream appendingStream = session.GetOperationsAppendingStream();

                this.streamLength = observableApilog.Length;
                observableApilog.PositionChanged += ObservableStream_PositionChanged;
                progDlg.MaxProgress = 100;
                progDlg.Title = UbvsResources.Dialogs.DialogPresentationNCIProgress_Title;
                progDlg.FirstLine = string.Format( UbvsResources.Dialogs.DialogPresentationNCIProgress_Message + " {0:##0 %}", 0.0 );
                progDlg.Show( ProgDlgFlags.NoMinimize | ProgDlgFlags.NoCancel | ProgDlgFlags.NoTime );

                // Process incoming streamed operations
                try
                {
                    ApiLogReader.Read( decompressedApilog, appendingStream, () => { return !canStopStream; } );
                }
                finally
                {
                    progDlg.Close();
                }
            }
        }

        void ObservableStream_PositionChanged( object sender, StreamPositionEventArgs e )
        {
            // Integer truncation: position 512 of 2048 gives 25, which the line below formats from
            // 0.25 as "25 %".
            var percent = (int)(100.0 * e.NewPosition / streamLength);

            // The dialog is updated only when the whole percentage changes, not on every position
            // event.
            if (percent != progDlg.Progress)
            {
                progDlg.Progress = percent;
                progDlg.FirstLine = string.Format(UbvsResources.Dialogs.DialogPresentationNCIProgress_Message + " {0:##0 %}", percent / 100.0);
            }
        }

        public override object InitializeLifetimeService()
        {
            // A null lease gives the remoted instance no lifetime expiry.
            return null; // lives forever ;)
        }
    }
}
