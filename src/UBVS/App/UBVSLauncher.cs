/*
 * Hosts the WPF user interface on a dedicated STA thread and drives it from other threads. Init
 * starts that thread, which either creates a UbvsApplication or reuses an existing Application's
 * dispatcher, then builds the main window and runs the message loop. StartSession creates a
 * Session whose ReadyToShowWindow event calls Launch, which waits for the window and then starts
 * and shows the session on the window's dispatcher. CloseWindow, Close and Activate also marshal
 * their window work onto that dispatcher. A one-slot semaphore serializes these operations, and
 * MainWindow, applicationThread and launchedException are the shared state that callers poll while
 * the UI thread starts up.
 */
namespace UBVS.App
{
using System;
using System.Threading;
using ActiproSoftware.Windows.Themes;
using MeldeRix;
using MeldeRix.Util;
using MeldeRix.Util.Extensions;
using Dispatcher=System.Windows.Threading.Dispatcher;
using Thread=System.Threading.Thread;
using TaskContinuationOptions=System.Threading.Tasks.TaskContinuationOptions;
public class UBVSLauncher : IUbvsLauncher, UBVS.ViewModels.Interfaces.IWindowClosingController
{
    /// <summary>
    /// Non-null from the moment Init starts the UI thread until Close resets it; while it is set,
    /// repeated Init calls do nothing and the waiting loops expect a window to appear.
    /// </summary>
    Thread applicationThread;
    /// <summary>
    /// Set by the UI thread when its startup or message loop throws; it ends the spin-waits on
    /// MainWindow, and Launch rethrows it wrapped.
    /// </summary>
    Exception launchedException;
    /// <summary>
    /// Initial count 1, so it works as a mutex across Init, CloseWindow, Close, Activate and
    /// Launch.
    /// </summary>
    readonly SemaphoreSlim semaphore = new SemaphoreSlim(1);
    /// <summary>
    /// Replaced by Close with a fresh instance that keeps the old event listener.
    /// </summary>
    MultiSessionData multiSessionData;
    /// <summary>
    /// Starts as Init's singleSession flag and is forced to true by Close just before it closes the
    /// window.
    /// </summary>
    public bool AllowClose { get; private set; }
    public event EventHandler WindowClosed;
    public UBVSLauncher()
    {
        // The OpenGL capability checker is configured and preloaded in the constructor, before any
        // window exists.
        OpenGLCapabilitiyChecker.CustomVersion = UbvsIniParams.OpenGlVersion;
        OpenGLCapabilitiyChecker.PreloadCapabilities();
        multiSessionData = new MultiSessionData();
    }

    /// <summary>
    /// Only the first call after construction or after Close starts a UI thread; later calls ignore
    /// their arguments until Close has run.
    /// </summary>
    public void Init(bool singleSession, string localeName, bool enableMessageBoxes)
    {
        DebugWin.WriteLine("ubvs launcher init");
        using (semaphore.WaitAutoRelease())
        {
            if (applicationThread == null)
            {
                AllowClose = singleSession;

                DebugWin.WriteLine("ubvs launcher init - not started");
                // These handlers are subscribed once per UI thread start and removed at the end of
                // Close, so paired Init and Close calls never stack subscriptions.
                MeldeRix.Util.ExceptionHandler.GlobalInstance.ExceptionCaught += ExceptionHandler_ExceptionCaught;
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                AppDomain.CurrentDomain.DomainUnload += CurrentDomain_DomainUnload;
                Thread thread = new Thread(ApplicationMainThread)
                    { Name = nameof(UBVSLauncher) + "_MainThread" };
                // WPF requires an STA thread for its UI, and the apartment state must be set
                // before Start.
                thread.SetApartmentState(ApartmentState.STA);

                thread.Start();

                applicationThread = thread;
                // Runs on the new thread, using the localeName, singleSession and
                // enableMessageBoxes passed to Init.
                void ApplicationMainThread(object x)
                {
                    try
                    {
                        System.Windows.Application application = null;
                        // Only one Application can exist per AppDomain, so if one already exists
                        // the setup is done by hand and a bare Dispatcher loop is run instead.
                        if (System.Windows.Application.Current == null)
                        {
                            DebugWin.WriteLine("ubvs launcher init - create new app");
                            application = new UbvsApplication(localeName, singleSession);
                            application.DispatcherUnhandledException += Dispatcher_UnhandledException;
                        }
                        else
                        {
                            // Repeats by hand what the UbvsApplication constructor and OnStartup
                            // would do: the culture, the ActiPro setup and the theme.
                            UbvsApplication.SetupRuntimeCulture(localeName);
                            UBVS.Model.ActiProAccess.Setup();
                            ThemeManager.CurrentTheme = "MetroLight";
                            Dispatcher.CurrentDispatcher.UnhandledException += Dispatcher_UnhandledException;

                        }

                        DebugWin.WriteLine("ubvs launcher init - create window");
                        // create window
                        MainWindow = new UBVS.Views.MainWindow(this, enableMessageBoxes);
                        UbvsExceptionHandler.WindowService = MainWindow.WindowService;
                        // WindowClosed is raised on the UI thread.
                        MainWindow.Closed += (s, e) => { WindowClosed?.Invoke(s, e); };

                        DebugWin.WriteLine("ubvs launcher init - run");
                        // run application message loop

                        // New Wpf Application with IMultiThreadedSyncronization on Dispatcher  causes
                        //       Single Session mode cannot be running as there are multiple Dispatchers started
                        if (application != null)
                        {
                            application.MainWindow = MainWindow;
                            // Run blocks until the application shuts down; with
                            // ShutdownMode.OnMainWindowClose (single session) that happens when
                            // the window closes, otherwise only when Close shuts the dispatcher
                            // down.
                            application.Run();
                        }
                        else
                        {
                            // Blocks until this thread's dispatcher is shut down, which Close does
                            // with BeginInvokeShutdown.
                            Dispatcher.Run();
                        }


                        DebugWin.WriteLine("ubvs launcher init - run ended");
                    }
                    catch (Exception ex)
                    {
                        // Any failure in setup or in the message loop is recorded here instead of
                        // ending the thread with an unhandled exception.
                        launchedException = ex;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Closes the window asynchronously with FireClosingToEventListener cleared, unlike Close,
    /// which also shuts down the dispatcher and resets the launcher.
    /// </summary>
    public void CloseWindow()
    {
        // The semaphore is held until the queued close has run on the window thread, not merely
        // until this method returns. It is released in the continuation, at once if there is no
        // window, or in the catch if queuing failed.
        IDisposable release = semaphore.WaitAutoRelease();
        try
        {
            if (applicationThread != null)
            {
                // ensure main window was fully initialized (to avoid closing before fully init)
                while (MainWindow == null && launchedException == null)
                {
                    // Thread.Yield only gives up the current time slice, so this is a busy wait
                    // while the semaphore is held.
                    Thread.Yield();
                }
            }

            // If no window was created (launch failed or Init was never called), nothing is queued,
            // so the semaphore is released here.
            if (MainWindow == null)
            {
                release.Dispose();
                return;
            }
            // The DispatcherOperation's Task completes after the delegate has run, and
            // ExecuteSynchronously releases the semaphore on the thread that completes it.
            MainWindow.Dispatcher.BeginInvoke((Action)(() =>
            {
                try
                {
                    // The flag is cleared before Close is called, so it is already off while the
                    // window handles its closing.
                    MainWindow.MultiSessionViewModel.FireClosingToEventListener = false;
                    MainWindow.Close();
                }
                catch (Exception x)
                {
                    // The exception is reported but not rethrown, so the operation still completes
                    // and the continuation releases the semaphore.
                    ExceptionHandler.GlobalInstance.ReportException(x);
                }
            })).Task.ContinueWith(_ => release.Dispose(), TaskContinuationOptions.ExecuteSynchronously);
        }
        catch
        {
            // Any exception from waiting or queuing is swallowed after the semaphore is released.
            release.Dispose();
        }
    }

    /// <summary>
    /// Closes the window on its thread with AllowClose set, waits until HasClosed, shuts the
    /// dispatcher down and waits for that to finish, then clears the state and handlers so Init can
    /// start a new UI thread. The caller is blocked for the whole sequence, including the memory
    /// wait after the lock.
    /// </summary>
    public void Close()
    {
        // Disposed before the semaphore is taken, so it is released even while another operation
        // holds the lock. A later Init and StartSession get new data with the same event listener.
        multiSessionData.Dispose();
        multiSessionData = new MultiSessionData { EventListener = multiSessionData.EventListener };
        DebugWin.WriteLine("ubvs launcher close");
        using (semaphore.WaitAutoRelease())
        {
            if (applicationThread != null)
            {
                DebugWin.WriteLine("ubvs launcher close - wait");
                // ensure main window was fully initialized (to avoid closing before fully init)
                while (MainWindow == null && launchedException == null)
                {
                    Thread.Yield();
                }
            }

            DebugWin.WriteLine("ubvs launcher close - 2");
            if (MainWindow != null)
            {
                // If the window has already closed, the close call is skipped and only the waiting
                // and shutdown steps run.
                if (!MainWindow.HasClosed)
                {
                    DebugWin.WriteLine("ubvs launcher close app != null ");
                    // Invoke is synchronous, so the caller blocks until the window has been asked
                    // to close on its own thread.
                    MainWindow.Dispatcher.Invoke((Action)(() =>
                    {
                        DebugWin.WriteLine("ubvs launcher close  invoke");
                        try
                        {
                            // AllowClose is set on the UI thread immediately before Close, so it
                            // is already true while the window handles its closing.
                            AllowClose = true;
                            if (MainWindow != null)
                            {
                                DebugWin.WriteLine("ubvs launcher close wnd begin");
                                MainWindow.Close();
                                DebugWin.WriteLine("ubvs launcher close wnd end");
                            }
                        }
                        catch (Exception x)
                        {
                            DebugWin.WriteLine("ubvs launcher exception");
                            ExceptionHandler.GlobalInstance.ReportException(x);
                        }
                    }));
                }

                // wait until this window is closed so ubvs might be started again
                if (MainWindow != null)
                {
                    DebugWin.WriteLine("ubvs launcher close  begin loop");
                    // This busy-waits while holding the semaphore, so CloseWindow, Activate and
                    // Launch on other threads block until Close finishes.
                    while (!MainWindow.HasClosed)
                    {
                        Thread.Yield();
                    }
                    DebugWin.WriteLine("ubvs launcher close  end loop");

                }

                // In single-session mode the Application shuts down when the main window closes,
                // so shutdown may already have started and this step is skipped. Otherwise
                // shutdown is queued at SystemIdle priority, after work already queued at higher
                // priority.
                if (!MainWindow.Dispatcher.HasShutdownStarted)
                {
                    var shutdownCompletedEvent = new System.Threading.ManualResetEvent(false);
                    // The handler is attached before the shutdown is queued, so ShutdownFinished
                    // cannot fire unobserved.
                    MainWindow.Dispatcher.ShutdownFinished += (x, y) =>
                                                              {
                                                                  DebugWin.WriteLine("ubvs launcher shutdown  completed");
                                                                  shutdownCompletedEvent.Set();
                                                              };
                    MainWindow.Dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.SystemIdle);


                    DebugWin.WriteLine("ubvs launcher shutdown  begin loop");
                    // Blocks until the UI thread raises ShutdownFinished, which means its message
                    // loop has ended.
                    shutdownCompletedEvent.WaitOne();
                    DebugWin.WriteLine("ubvs launcher shutdown  end loop");
                }

                // Cleared so that the next Init and Launch wait for the new thread's window rather
                // than using this closed one.
                MainWindow = null;
                if (applicationThread != null)
                {
                    DebugWin.WriteLine("ubvs launcher join begin");
                    // With wpf application dispatcher will stop with the main window
                    applicationThread = null;
                    DebugWin.WriteLine("ubvs launcher join end");
                }
            }

            // Also after a failed launch, which leaves no window: a later Init then starts a new
            // thread with its handlers subscribed once, and Launch does not report the old failure.
            applicationThread = null;
            launchedException = null;
            // Removes the subscriptions made in Init.
            MeldeRix.Util.ExceptionHandler.GlobalInstance.ExceptionCaught -= ExceptionHandler_ExceptionCaught;
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            AppDomain.CurrentDomain.DomainUnload -= CurrentDomain_DomainUnload;
        }

        // give it some time to close by itself. (if the app is closed by the Dispatcher.Shutdown code, the wpf internal cleanup takes some time 
        // otherwise memory checker might cause problems)
        DebugWin.WriteLine("ubvs launcher Print memory begin");
        MemoryManagement.Wait();
        DebugWin.WriteLine("ubvs launcher Print memory end");
    }
    /// <summary>
    /// Queues activation and returns without waiting for it.
    /// </summary>
    public void Activate()
    {
        using (semaphore.WaitAutoRelease())
        {
            if (applicationThread != null)
            {
                // ensure main window was fully initialized
                while (MainWindow == null && launchedException == null)
                {
                    Thread.Yield();
                }
            }
            MainWindow?.Dispatcher.BeginInvoke((Action)(() =>
                                                        {
                                                            try
                                                            {
                                                                // MainWindow is a property that Close sets to null,
                                                                // so it is read again when the delegate runs.
                                                                if (MainWindow != null)
                                                                {
                                                                    // A hidden window, for example one not yet shown by
                                                                    // Launch, is not activated.
                                                                    if (MainWindow.IsVisible)
                                                                    {
                                                                        MainWindow.Activate();
                                                                    }
                                                                }
                                                            }
                                                            catch (Exception x)
                                                            {
                                                                ExceptionHandler.GlobalInstance.ReportException(x);
                                                            }
                                                        }));
        }
    }

    /// <summary>
    /// Close disposes and replaces this instance, so a reference taken earlier points to disposed
    /// data after Close.
    /// </summary>
    public IMultiSessionData MultiSessionData => multiSessionData;

    public ISession StartSession()
    {
        return StartSession(Optional.None<ISessionSetup>());
    }

    public ISession StartAtfSession(string pathToSimulationDumpFile, string pathToCutResultsDumpFile)
    {
        return StartSession(Optional<ISessionSetup>.Some(new AtfSessionSetup(pathToSimulationDumpFile, pathToCutResultsDumpFile)));
    }

    /// <summary>
    /// Nothing is shown yet: Launch runs only when the session raises ReadyToShowWindow, on
    /// whichever thread raises it, with the sender as the session.
    /// </summary>
    public ISession StartSession(Optional<ISessionSetup> setup, string pathToSettingsXml = null)
    {
        var session = new Session(this, setup, pathToSettingsXml);
        session.ReadyToShowWindow += (sender, e) => Launch((ISession) sender);
        return session;
    }

    /// <summary>
    /// Unlike the other methods, the wait here does not check applicationThread, so Init must
    /// already have started the UI thread.
    /// </summary>
    void Launch(ISession session)
    {
        using (semaphore.WaitAutoRelease())
        {
            // wait until window is initialized
            while (MainWindow == null && launchedException == null)
            {
                Thread.Yield();
            }

            if (launchedException != null)
            {
                // A failure of the UI thread's startup surfaces here, with the recorded exception
                // as the inner exception.
                throw new Exception(UbvsResources.Dialogs.ErrorInitApplicationFailed_Message, launchedException);
            }

            Exception exceptionOccured = null;

            // Invoke is synchronous, so an exception thrown on the UI thread is captured and
            // rethrown on the caller's thread below.
            MainWindow.Dispatcher.Invoke(
                (Action)
                (() =>
                {
                    try
                    {
                        // The event listener is assigned before StartSession, so the session
                        // starts with it in place.
                        MainWindow.EventListener = MultiSessionData.EventListener;
                        MainWindow.StartSession(session);
                    }
                    catch (Exception x)
                    {
                        exceptionOccured = x;
                    }
                }));

            if (exceptionOccured == null)
            {
                // Showing the window is queued asynchronously, so Launch returns before the window
                // is visible, and failures from here on are only reported.
                MainWindow.Dispatcher.BeginInvoke((Action)
                                                  (() =>
                                                   {
                                                       try
                                                       {
                                                           var wnd = MainWindow;
                                                           wnd.Show();
                                                           // FireOnOpen runs after Show, and only if an event
                                                           // listener has been set.
                                                           MultiSessionData.EventListener?.FireOnOpen();

                                                           // was hidden because "Close to minimize" was enabled => show again
                                                           if (wnd.WindowState == System.Windows.WindowState.Minimized)
                                                           {
                                                               wnd.WindowState = System.Windows.WindowState.Normal;
                                                           }

                                                           wnd.ShowInTaskbar = true;
                                                           wnd.Activate();
                                                       }
                                                       catch (Exception x)
                                                       {
                                                           ExceptionHandler.GlobalInstance.ReportException(x);
                                                       }
                                                   }));
            }
            else
            {
                throw new Exception(UbvsResources.Dialogs.ErrorInitWindowFailed_Message, exceptionOccured);
            }
        }
    }

    /// <summary>
    /// Routes exceptions from the global MeldeRix handler to UbvsExceptionHandler.
    /// </summary>
    private void ExceptionHandler_ExceptionCaught(object sender, Exception caughtException)
    {
        UbvsExceptionHandler.HandleException(caughtException);
    }

    private void CurrentDomain_DomainUnload(object sender, EventArgs e)
    {
        DebugWin.WriteLine("unloading triggered");
    }

    /// <summary>
    /// Forwards AppDomain-level unhandled exceptions to the static
    /// ExceptionHandler.UnhandledException.
    /// </summary>
    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        ExceptionHandler.UnhandledException(e.ExceptionObject);
    }

    private void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        ExceptionHandler.GlobalInstance.ReportException(e.Exception);
        // Marking the exception as handled keeps the dispatcher's message loop running instead of
        // letting the exception end it.
        e.Handled = true;
    }

    /// <summary>
    /// Written on the UI thread and read by other threads in the spin-waits.
    /// </summary>
    public UBVS.Views.MainWindow MainWindow { get; private set; }
}


/// <summary>
/// UbvsApplication class.
/// </summary>
internal class UbvsApplication : System.Windows.Application
{
    /// <summary>
    /// ShutdownMode ties the application's lifetime to the main window in single-session mode;
    /// otherwise it runs until an explicit shutdown.
    /// </summary>
    public UbvsApplication(String localeName, bool singleSession)
    {
        SetupRuntimeCulture(localeName);
        UBVS.Model.ActiProAccess.Setup();
        this.ShutdownMode = singleSession ? System.Windows.ShutdownMode.OnMainWindowClose : System.Windows.ShutdownMode.OnExplicitShutdown;
    }

    /// <summary>
    /// Sets the UI culture from localeName, or else from the first subfolder of the assembly's
    /// folder, then lets the DefaultCulture app setting override it, and finally forces invariant
    /// number formatting on the formatting culture.
    /// </summary>
    public static void SetupRuntimeCulture(String localeName)
    {
        String ubvsCulture = localeName;
        if (String.IsNullOrEmpty(ubvsCulture))
        {
            // retrieve culture from folders
            var appPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            var cultureFolders = System.IO.Directory.GetDirectories(appPath, "*", System.IO.SearchOption.TopDirectoryOnly);
            foreach (var cultureFolder in cultureFolders)
            {
                // Strips the folder prefix to leave the subfolder name, so a subfolder named de
                // gives the culture "de"; the break keeps only the first entry GetDirectories
                // returns.
                ubvsCulture = cultureFolder.Replace(appPath + "\\", "");
                break;
            }
        }

        // Set the culture
        if (!String.IsNullOrEmpty(ubvsCulture))
        {
            // DefaultThreadCurrentUICulture also covers threads created later, not only the
            // current one. A subfolder whose name is no culture leaves the UI culture unchanged.
            try
            {
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(ubvsCulture);
                // The filter swallows the error only when the name came from a folder; an invalid
                // explicit localeName still throws.
                System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new System.Globalization.CultureInfo(ubvsCulture);
            }
            catch (System.Globalization.CultureNotFoundException) when (String.IsNullOrEmpty(localeName))
            {
            }
        }

        // AS-281 Set the default culture via the DefaultCulture app.config key
        try
        {
            // The DefaultCulture value replaces the UI culture on the current thread only, not
            // DefaultThreadCurrentUICulture, and an unknown culture name is ignored.
            var uiCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            var defaultCulture = System.Configuration.ConfigurationManager.AppSettings["DefaultCulture"];
            if (defaultCulture != null)
            {
                uiCulture = new System.Globalization.CultureInfo(defaultCulture);
                System.Threading.Thread.CurrentThread.CurrentUICulture = uiCulture;
            }
        }
        catch (System.Configuration.ConfigurationErrorsException)
        {
        }
        catch (ArgumentNullException)
        {
        }
        catch (System.Globalization.CultureNotFoundException)
        {
        }

        // Ubvs uses a culture with numberFormat.NumberDecimalSeparator = "."
        var ubvsCultureInfo = System.Globalization.CultureInfo.CurrentCulture.Clone() as System.Globalization.CultureInfo;
        // A new NumberFormatInfo has invariant formatting, so 1.5 is written with a point even
        // under de-DE, while dates and names keep the current culture. The clone is needed because
        // CurrentCulture can be read-only.
        ubvsCultureInfo.NumberFormat = new System.Globalization.NumberFormatInfo();
        System.Threading.Thread.CurrentThread.CurrentCulture = ubvsCultureInfo;
        // Threads started later use this formatting culture as well.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = ubvsCultureInfo;
    }

    /// <summary>
    /// The theme changes are batched between BeginUpdate and EndUpdate, and the finally block
    /// ensures EndUpdate runs. Native themes are disabled only on this path, not when an existing
    /// Application is reused.
    /// </summary>
    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        ActiproSoftware.Windows.Themes.ThemeManager.BeginUpdate();
        try
        {
            ActiproSoftware.Windows.Themes.ThemeManager.AreNativeThemesEnabled = false;
            ActiproSoftware.Windows.Themes.ThemeManager.CurrentTheme = "MetroLight";
        }
        finally
        {
            ActiproSoftware.Windows.Themes.ThemeManager.EndUpdate();
        }
        base.OnStartup(e);
    }

    /// <summary>
    /// The cast throws if MainWindow holds a window of another type and yields null if none is set.
    /// </summary>
    public UBVS.Views.MainWindow UbvsMainWindow => (UBVS.Views.MainWindow) this.MainWindow;
}
}
