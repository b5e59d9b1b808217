/*
 * Drives screen recording of the viewer. A toggle command moves a capture state through Ended,
 * Starting, Running and ShuttingDown, and the state setter keeps the record icon, border width and
 * overlay visibility in step on the UI context. Starting runs a countdown of about three seconds
 * on a worker task, showing the remaining seconds and the microphone choice. It then configures
 * the capture wrapper from the quality setting and starts writing a temporary mp4. While Running,
 * sample requests are answered with screenshots of a fixed rectangle. Stopping closes the stream,
 * then moves the file to a user-chosen path or deletes it.
 */
using MeldeRix;
using MeldeRix.WrappingClasses;
using MeldeRix.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using UBVS.Model;
using UBVS.WpfUtils;
using UbvsResources;
using Drawing = System.Drawing;

namespace UBVS.ViewModels
{
    public class VideoCaptureViewModel : ChildViewModelBase, IVideoCaptureListener
    {
        private bool disposed;

        /// <summary>
        /// Capture area in pixels, rounded down to multiples of four by StartVideoCapture and
        /// reused for every sample request, so every frame matches the input size given to the
        /// wrapper.
        /// </summary>
        private Size rectCaptureWindow;

        /// <summary>
        /// Empty when creating the wrapper or hooking its events threw. The toggle command can
        /// execute only when this holds a value.
        /// </summary>
        private readonly Optional<mwVideoCaptureWrapper> videoStream;
        /// <summary>
        /// Path of the mp4 being written. It is set only after Start returns without throwing, and
        /// cleared once the file has been saved or deleted.
        /// </summary>
        private string videoCaptureTmpFileName;
        private string overlayText;
        /// <summary>
        /// Kept apart from videoCaptureState because the countdown switches the visual state to
        /// Running about 200 ms before the capture state becomes Running.
        /// </summary>
        private ProcessState visualState;
        private bool captureOverlayFullWindowVisible;
        private bool captureOverlayNonFullWindowVisible;
        private bool blocksWindowMoveAndResize;
        /// <summary>
        /// The state setter sets this to 3 while Starting and to 2 while Running.
        /// </summary>
        private int borderWidth = 3;

        private DelegateCommand toggleCaptureCommand;

        private int audioDeviceIndex = -1;
        private ImageSource _RecordButtonImageSourceLarge = LocalImageResource.GetImageSource(LocalResource.GetAbsoluteUri(@"Resources\Icons\MovieRecordingOff32.png"));
        /// <summary>
        /// Starts as Ended, which matches the "off" record icon loaded into the field above.
        /// </summary>
        private ProcessState videoCaptureState = ProcessState.Ended;

        public VideoCaptureViewModel(IMainViewModel mainViewModel)
            : base(mainViewModel)
        {
            // The overlay properties are set first, so both overlays start hidden even when the
            // wrapper cannot be created.
            try
            {
                VisualState = ProcessState.Ended;
                CaptureOverlayFullWindowVisible = false;
                CaptureOverlayNonFullWindowVisible = false;
                videoStream = new mwVideoCaptureWrapper();
                videoStream.Value.AudioDeviceAdded += VideoStream_AudioDeviceAdded;
                videoStream.Value.AudioDeviceRemoved += VideoStream_AudioDeviceRemoved;
            }
            catch
            {//no admin rights, classes not registered, etc
                // The view model still constructs in this case. AreWindowMediaComponentsAvailable
                // and the command's CanExecute then report false, and the microphone and stream
                // properties return false.
                videoStream = Optional.None<mwVideoCaptureWrapper>();
            }
        }

        /// <summary>
        /// Unhooks both audio events before disposing the wrapper. The disposed flag makes repeated
        /// calls skip that work, but base.Dispose runs on every call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    videoStream.Match(
                        x =>
                        {
                            x.AudioDeviceAdded -= VideoStream_AudioDeviceAdded;
                            x.AudioDeviceRemoved -= VideoStream_AudioDeviceRemoved;
                            x.Dispose();
                        }
                        );
                }

                // Note disposing has been done.
                disposed = true;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Listener callback. It marshals through context.InvokeIfRequired, so the report and the
        /// toggle run on the context's thread.
        /// </summary>
        public void OnError(Exception e)
        {
            context.InvokeIfRequired(() =>
            {
                OnVideoCaptureError(e);
            });
        }
        /// <summary>
        /// Answers a sample request only while the capture state is Running and the request still
        /// wants a sample. It captures the rectangle fixed at start, with the full-window setting
        /// read at call time.
        /// </summary>
        public void GetVideoSample(VideoSampleRequestWrapper request)
        {
            if (VideoCaptureState == ProcessState.Running && request.IsSampleStillRequired())
            {
                MainViewModel.ScreenshotService.GetScreenshot(request, new Rect(rectCaptureWindow), IsFullWindowCapture, IsFullWindowCapture);
            }
        }

        public string OverlayText
        {
            get
            {
                return overlayText;
            }
            set
            {
                overlayText = value;
                OnPropertyChanged(nameof(OverlayText));
            }
        }

        public int BorderWidth
        {
            get
            {
                return borderWidth;
            }
            set
            {
                borderWidth = value;
                OnPropertyChanged(nameof(BorderWidth));
            }
        }

        public ProcessState VisualState
        {
            get
            {
                return visualState;
            }
            set
            {
                visualState = value;
                OnPropertyChanged(nameof(VisualState));
            }
        }

        public bool CaptureOverlayFullWindowVisible
        {
            get
            {
                return captureOverlayFullWindowVisible;
            }
            set
            {
                captureOverlayFullWindowVisible = value;
                OnPropertyChanged(nameof(CaptureOverlayFullWindowVisible));
            }
        }

        public bool CaptureOverlayNonFullWindowVisible
        {
            get
            {
                return captureOverlayNonFullWindowVisible;
            }
            set
            {
                captureOverlayNonFullWindowVisible = value;
                OnPropertyChanged(nameof(CaptureOverlayNonFullWindowVisible));
            }
        }

        /// <summary>
        /// Follows CanToggleMicrophone, so it shows the inactive label while recording or when no
        /// audio device is present.
        /// </summary>
        public string MicIsActiveLabel
        {
            get => CanToggleMicrophone
            ? MainWindowXaml.RibbonHomeTabCaptureGroupMicrophoneCapture_Label.ToString()
            : MainWindowXaml.RibbonHomeTabCaptureGroupMicrophoneCaptureInactive_Label.ToString();
        }

        /// <summary>
        /// False while Running, so the microphone choice is locked once recording starts. It is
        /// still true during Starting, and the countdown rereads the choice on each pass.
        /// </summary>
        public bool CanToggleMicrophone => IsMicrophoneCapturePossible && !(VideoCaptureState == ProcessState.Running);

        /// <summary>
        /// The value is stored in the simulation's custom settings. The getter reports false when
        /// no audio device exists, even if the stored setting is true. The setter writes the
        /// setting regardless of devices.
        /// </summary>
        public bool IsMicrophoneCaptured
        {
            get
            {
                return IsMicrophoneCapturePossible && WelrivikUtil.GetCustomSettings(MainViewModel.SimulationData).IsMicrophoneCaptured;
            }
            set
            {
                WelrivikUtil.GetCustomSettings(MainViewModel.SimulationData).IsMicrophoneCaptured = value;
                OnPropertyChanged(nameof(IsMicrophoneCaptured));
            }
        }

        public int AudioDeviceIndex
        {
            get
            {
                return audioDeviceIndex;
            }
            set
            {
                audioDeviceIndex = value;
                OnPropertyChanged(nameof(AudioDeviceIndex));
            }
        }


        /// <summary>
        /// Stored in the simulation's custom settings. It decides which overlay is shown and what
        /// size GetSize returns, and it is read again on each sample request.
        /// </summary>
        public bool IsFullWindowCapture
        {
            get
            {
                return WelrivikUtil.GetCustomSettings(MainViewModel.SimulationData).IsFullWindowCapture;
            }
            set
            {
                WelrivikUtil.GetCustomSettings(MainViewModel.SimulationData).IsFullWindowCapture = value;
                OnPropertyChanged(nameof(IsFullWindowCapture));
            }
        }

        /// <summary>
        /// The old value is read before writing, so the change notice is raised only when the
        /// quality really changes.
        /// </summary>
        public QualitySetting VideoCaptureQuality
        {
            get
            {
                return WelrivikUtil.GetCustomSettings(MainViewModel.SimulationData).VideoCaptureQuality;
            }
            set
            {
                var oldQuality = WelrivikUtil.GetCustomSettings(MainViewModel.SimulationData).VideoCaptureQuality;
                WelrivikUtil.GetCustomSettings(MainViewModel.SimulationData).VideoCaptureQuality = value;
                if (oldQuality != value)
                    OnPropertyChanged(nameof(VideoCaptureQuality));
            }
        }

        /// <summary>
        /// Includes Starting, so the countdown already counts as running for the command's start
        /// signal.
        /// </summary>
        public bool IsVideoCaptureRunning => VideoCaptureState == ProcessState.Running || VideoCaptureState == ProcessState.Starting;

        /// <summary>
        /// Queries the wrapper's device list on every read, so device changes are picked up once
        /// RefreshAudioDevices raises the notices.
        /// </summary>
        public bool IsMicrophoneCapturePossible
        {
            get
            {
                if (!videoStream.HasValue)
                    return false;

                return GetAvailableAudioDevices().Count > 0;
            }
        }
        public bool IsCaptureStreamOpen
        {
            get
            {
                if (!videoStream.HasValue)
                    return false;
                return videoStream.Value.IsOpen();
            }
        }
        public bool AreWindowMediaComponentsAvailable => videoStream.HasValue;

        public bool BlocksWindowMoveAndResize
        {
            get
            { 
                return blocksWindowMoveAndResize;
            }
            set
            {
                blocksWindowMoveAndResize = value;
                OnPropertyChanged(nameof(BlocksWindowMoveAndResize));
            }
        }

        /// <summary>
        /// During the countdown this only switches the state to ShuttingDown; the countdown task
        /// sees that and ends the attempt itself. While Running it stops with the window-closing
        /// prompt. Afterwards it unhooks the audio events but leaves disposing the wrapper to
        /// Dispose.
        /// </summary>
        public void CleanupVideoCapturing()
        {
            if (VideoCaptureState == ProcessState.Starting)
                VideoCaptureState = ProcessState.ShuttingDown;
            else if (VideoCaptureState == ProcessState.Running)
                StopVideoCapture(true);
            videoStream.Match(
                x =>
                {
                    x.AudioDeviceAdded -= VideoStream_AudioDeviceAdded;
                    x.AudioDeviceRemoved -= VideoStream_AudioDeviceRemoved;
                });
        }

        public ImageSource RecordButtonImageSourceLarge
        {
            get { return _RecordButtonImageSourceLarge; }
            set
            {
                _RecordButtonImageSourceLarge = value;
                OnPropertyChanged(nameof(RecordButtonImageSourceLarge));
            }
        }

        private static readonly Uri iconButtonRecordingOn = LocalResource.GetAbsoluteUri("Resources/Icons/MovieRecordingOn32.png");
        private static readonly Uri iconButtonRecordingOff = LocalResource.GetAbsoluteUri("Resources/Icons/MovieRecordingOff32.png");

        /// <summary>
        /// Assigns VisualState at once on the caller's thread, then updates the icon, border and
        /// overlays on the UI context, then raises the dependent notices. Only the overlay matching
        /// IsFullWindowCapture is shown while Starting or Running, and any other state hides both.
        /// </summary>
        public ProcessState VideoCaptureState
        {
            get => videoCaptureState;
            set
            {
                videoCaptureState = value;
                VisualState = value;

                context.InvokeIfRequired(() =>
                {
                    if (videoCaptureState == ProcessState.Running || videoCaptureState == ProcessState.Starting)
                    {
                        RecordButtonImageSourceLarge = new BitmapImage(iconButtonRecordingOn);
                        BorderWidth = (VideoCaptureState == ProcessState.Running) ? 2 : 3;
                        if (IsFullWindowCapture)
                            CaptureOverlayFullWindowVisible = true;
                        else
                            CaptureOverlayNonFullWindowVisible = true;
                    }
                    else
                    {
                        RecordButtonImageSourceLarge = new BitmapImage(iconButtonRecordingOff);
                        CaptureOverlayFullWindowVisible = false;
                        CaptureOverlayNonFullWindowVisible = false;
                    }
                });

                OnVideoCaptureStateChange();
            }
        }

        /// <summary>
        /// Ended starts the countdown, and Running stops and saves. Starting switches to
        /// ShuttingDown, which cancels the countdown. ShuttingDown is ignored, so repeated clicks
        /// during a stop do nothing.
        /// </summary>
        private void ToggleVideoCapture()
        {
            context.InvokeIfRequired(() =>
            {
                switch (VideoCaptureState)
                {
                    case ProcessState.Ended: StartVideoCaptureDelay(); break;
                    case ProcessState.Running: StopVideoCapture(false); break;
                    case ProcessState.Starting: VideoCaptureState = ProcessState.ShuttingDown; break;
                    case ProcessState.ShuttingDown: break;
                    default: throw new InvalidOperationException("Invalid video capture state");
                }
            });
        }
        /// <summary>
        /// Timeline: the countdown text updates until 2800 ms, then the text is cleared and
        /// VisualState shows Running. The capture starts at 3000 ms unless the state left Starting
        /// first. The state change happens before the task is queued, so a second toggle already
        /// sees Starting.
        /// </summary>
        private void StartVideoCaptureDelay()
        {
            VideoCaptureState = ProcessState.Starting;
            ExceptionHandler.GlobalInstance.HandleExceptionWithContinuation(Task.Run(() =>
            {
                DateTime startTime = DateTime.Now;
                // Invoke waits for the UI thread, so the window is locked before the countdown
                // begins.
                context.Invoke(() => 
                {
                    BlocksWindowMoveAndResize = true;
                });
                int totalTimeMs = 3000;
                int cutOffTimeMs = totalTimeMs - 200;
                int sleepMs = 50;
                int lastSeconds = -1;
                bool lastMicCaptured = false;
                double elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                // Leaves early if a toggle or a cleanup changes the state away from Starting.
                while (VideoCaptureState == ProcessState.Starting && elapsedMs < cutOffTimeMs)
                {
                    // The microphone choice is read on each pass of the countdown, so the overlay
                    // shows the setting the recording will start with.
                    var micCaptured = IsMicrophoneCaptured;
                    // Example: at 50 ms elapsed, ceil(2950 / 1000) = 3; at 1000 ms it shows 2, and
                    // at 2500 ms it shows 1. The overlay is rewritten only when the number or the
                    // microphone choice changes.
                    var newSeconds = (int)Math.Ceiling((totalTimeMs - elapsedMs) / 1000);
                    if (newSeconds != lastSeconds || lastMicCaptured != micCaptured)
                    {
                        lastSeconds = newSeconds;
                        var micSetting = micCaptured ? MainWindowXaml.CaptureOverlayMirophoneOn_Text : MainWindowXaml.CaptureOverlayMirophoneOff_Text;
                        OverlayText = string.Format(MainWindowXaml.CaptureOverlayRecordingStart_Message, micSetting, newSeconds);
                        lastMicCaptured = micCaptured;
                    }
                    Thread.Sleep(sleepMs);
                    elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                }

                context.Invoke(() =>
                {
                    OverlayText = "";
                    VisualState = ProcessState.Running;
                });

                // The second wait covers the last 200 ms with no overlay text, and a cancel still
                // ends it early.
                while (VideoCaptureState == ProcessState.Starting && elapsedMs < totalTimeMs)
                {
                    Thread.Sleep(sleepMs);
                    elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                }
                // Starting means nobody cancelled, so capture begins. ShuttingDown means the
                // countdown was cancelled, so the window is unlocked and the state returns to
                // Ended. Any other state throws inside the Invoke.
                context.Invoke(() =>
                {
                    switch (VideoCaptureState)
                    {
                        case ProcessState.Starting: StartVideoCapture(); break;
                        case ProcessState.ShuttingDown: BlocksWindowMoveAndResize = false; VideoCaptureState = ProcessState.Ended; break;
                        default: throw new InvalidOperationException("Invalid video capture state");
                    }
                });
            }));
        }

        /// <summary>
        /// High and Medium cap the frame rate at the smaller of the maximum setting and 30 or 15.
        /// Low uses a fixed 10 fps. Bit rate and maximum output height drop with quality: 2560000
        /// and 1080, 1280000 and 720, then 640000 and 480.
        /// </summary>
        private void StartVideoCapture()
        {
            int frameRate;
            int bitRate;
            int maxHeight;

            switch (WelrivikUtil.GetCustomSettings(MainViewModel.SimulationData).VideoCaptureQuality)
            {
                case QualitySetting.High:
                    frameRate = Math.Min(WelrivikUtil.GetCustomSettings(MainViewModel.SimulationData).MaximumVideoCaptureFrameRate, 30);
                    bitRate = 2560000;
                    maxHeight = 1080;
                    break;
                case QualitySetting.Medium:
                    frameRate = Math.Min(WelrivikUtil.GetCustomSettings(MainViewModel.SimulationData).MaximumVideoCaptureFrameRate, 15);
                    bitRate = 1280000;
                    maxHeight = 720;
                    break;
                case QualitySetting.Low:
                    frameRate = 10;
                    bitRate = 640000;
                    maxHeight = 480;
                    break;
                default:
                    throw new InvalidOperationException("Invalid quality setting");
            }

            // The temporary file gets a GUID name with an mp4 extension in the temp folder, so
            // separate recordings do not share a path.
            var tmpPath = Path.Combine(
                Path.GetTempPath(),
                Guid.NewGuid().ToString());
            tmpPath = Path.ChangeExtension(tmpPath, "mp4");

            rectCaptureWindow = MainViewModel.ScreenshotService.GetSize(IsFullWindowCapture);
            // Both dimensions are rounded down to a multiple of four, for example 1366 x 768
            // becomes 1364 x 768.
            rectCaptureWindow.Width = (int)rectCaptureWindow.Width / 4 * 4;
            rectCaptureWindow.Height = (int)rectCaptureWindow.Height / 4 * 4;

            var ratio = rectCaptureWindow.Width / rectCaptureWindow.Height;

            // The height is capped at the quality's maximum and the width follows the aspect
            // ratio, both rounded down to multiples of four. Example: a 3840 x 1080 area at High
            // keeps height 1080, giving width 3840. That exceeds 1920, so the width becomes 1920
            // and the height 1920 / 3.556 = 540.
            var outputSize = new Drawing.Size
            {
                Height = Math.Min((int)rectCaptureWindow.Height, maxHeight) / 4 * 4
            };
            //calc width
            outputSize.Width = (int)(outputSize.Height * ratio) / 4 * 4;
            if (outputSize.Width > 1920)
            {
                outputSize.Width = 1920;
                outputSize.Height = (int)(outputSize.Width / ratio) / 4 * 4;
            }
            
            // All sizes, rates and the audio device are passed to the wrapper before Start, which
            // opens the file with them.
            videoStream.Value.SetVideoSize(outputSize.Width, outputSize.Height);
            videoStream.Value.SetVideoInputSize((int)rectCaptureWindow.Width, (int)rectCaptureWindow.Height);
            videoStream.Value.SetVideoSampleRate(frameRate);
            videoStream.Value.SetVideoBitRate(bitRate);
            videoStream.Value.SetAudioDeviceIndex(AudioDeviceIndex);

            // Running is set before Start is called, so GetVideoSample already answers requests
            // made while Start runs.
            VideoCaptureState = ProcessState.Running;

            try
            {
                videoStream.Value.Start(tmpPath, this, IsMicrophoneCaptured);
            }
            catch
            {
                // Nothing records when Start throws: the capture ends here as a stop ends it.
                BlocksWindowMoveAndResize = false;
                VideoCaptureState = ProcessState.Ended;
                throw;
            }

            // Recorded only after Start returns, so a failed start leaves no path for
            // StopVideoCapture to save or delete.
            videoCaptureTmpFileName = tmpPath;

        }

        /// <summary>
        /// Moves to ShuttingDown first, so repeated toggles are ignored during the stop. It shows
        /// the busy cursor, stops the stream and unlocks the window. A normal stop always goes on
        /// to the save dialog, while a stop caused by the window closing first asks Yes or No.
        /// </summary>
        private void StopVideoCapture(bool isWindowClosing)
        {
            VideoCaptureState = ProcessState.ShuttingDown;

            MainViewModel.BusyCursorContext.EnterAutoLeave();

            videoStream.Value.Stop();
            BlocksWindowMoveAndResize = false;

            bool? doSave = true;
            
            if (isWindowClosing)
                doSave = MainViewModel.WindowService.ShowConfirmation(
                    UbvsResources.Dialogs.DialogVideoCaptureSaveOnWindowClosing_Message,
                    UbvsResources.Dialogs.DialogVideoCaptureSaveOnWindowClosing_Title,
                    MessageBoxButton.YesNo);

            // Only an explicit Yes saves. No, or a null result, deletes the recorded file.
            if (doSave == true)
                SaveTmpCaptureFile();
            else
                File.Delete(videoCaptureTmpFileName);

            videoCaptureTmpFileName = null;
            VideoCaptureState = ProcessState.Ended;
        }

        /// <summary>
        /// Loops until the file is moved to the chosen path or the dialog is cancelled, which
        /// deletes the recording. IO and access errors, including from the delete, show a message
        /// and reopen the dialog. Other exceptions propagate. An existing target is deleted first
        /// because File.Move fails when the destination exists.
        /// </summary>
        private void SaveTmpCaptureFile()
        {
            while (true)
            {
                try
                {
                    var sourcePath = videoCaptureTmpFileName;
                    var targetPath =
                        MainViewModel.WindowService.ShowSaveDialog(
                            UbvsResources.Dialogs.FileDialogSaveVideo_Filter,
                            UbvsResources.Dialogs.FileDialogSaveVideo_Title,
                            defaultExt: "mp4",
                            addExtension: true);
                    if (targetPath != null)
                    {
                        if (File.Exists(targetPath))
                            File.Delete(targetPath);
                        File.Move(sourcePath, targetPath);
                    }
                    else
                        File.Delete(sourcePath);
                }
                catch (Exception e)
                {
                    if (e is IOException || e is UnauthorizedAccessException)
                    {
                        MainViewModel.WindowService.ShowError(
                            e.Message,
                            UbvsResources.Dialogs.FileDialogSaveVideo_Title);
                        continue;
                    }
                    throw;
                }
                break;
            }
        }

        private List<string> GetAvailableAudioDevices()
        {
            return videoStream.Value.GetAvailableAudioDevices();
        }
        private void VideoStream_AudioDeviceRemoved(object sender, EventArgs e)
        {
            RefreshAudioDevices();
        }

        private void VideoStream_AudioDeviceAdded(object sender, EventArgs e)
        {
            RefreshAudioDevices();
        }

        /// <summary>
        /// Created on first read and then reused. CanExecute checks only that the wrapper exists,
        /// not the capture state.
        /// </summary>
        public ICommand ToggleCaptureCommand
        {
            get
            {
                if (toggleCaptureCommand == null)
                    toggleCaptureCommand = new DelegateCommand(ApplyToggleCapture, (x) => videoStream.HasValue);
                return toggleCaptureCommand;
            }
        }

        /// <summary>
        /// Signals the start event only when capture is neither Starting nor Running, before the
        /// toggle acts.
        /// </summary>
        private void ApplyToggleCapture(object parameter)
        {
            if (!IsVideoCaptureRunning)
                MainViewModel.EventListener.SignalEvent("UBVS", "Start Video Recording");
            ToggleVideoCapture();
        }
        /// <summary>
        /// These three properties are computed from the wrapper's device list, so a device being
        /// added or removed has to re-raise them.
        /// </summary>
        internal void RefreshAudioDevices()
        {
            OnPropertyChanged(nameof(MicIsActiveLabel));
            OnPropertyChanged(nameof(CanToggleMicrophone));
            OnPropertyChanged(nameof(IsMicrophoneCaptured));
        }

        /// <summary>
        /// Raised after every state assignment, because these two properties read
        /// VideoCaptureState.
        /// </summary>
        internal void OnVideoCaptureStateChange()
        {
            OnPropertyChanged(nameof(IsVideoCaptureRunning));
            OnPropertyChanged(nameof(CanToggleMicrophone));
        }

        /// <summary>
        /// Reports the exception, then toggles. From Running the toggle stops the capture and opens
        /// the save dialog, and from Starting it cancels the countdown.
        /// </summary>
        public void OnVideoCaptureError(Exception e)
        {
            ExceptionHandler.GlobalInstance.ReportException(e);
            ToggleVideoCapture();
        }
    }
}
