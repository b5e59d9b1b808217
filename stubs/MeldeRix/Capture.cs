// Stand-in for the vendor kernel's video capture wrapper (MeldeRix.WrappingClasses): a capture device stand-in that keeps its settings and writes an empty output file; no frames are requested or encoded.
using System;
using System.Collections.Generic;
using System.IO;

namespace MeldeRix.WrappingClasses
{
    /// <summary>Receives the capture's requests for frames and its errors, possibly on another thread.</summary>
    public interface IVideoCaptureListener
    {
        void OnError(Exception e);
        void GetVideoSample(VideoSampleRequestWrapper request);
    }

    /// <summary>A request of the capture for one frame of the given size.</summary>
    public class VideoSampleRequestWrapper
    {
        private volatile bool required = true;

        public VideoSampleRequestWrapper(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }

        /// <summary>False once the capture no longer waits for this frame.</summary>
        public bool IsSampleStillRequired() => required;

        public void Cancel() => required = false;
    }

    /// <summary>
    /// The screen recorder. The stand-in has no audio devices and no encoder: Start creates the
    /// (empty) output file and Stop closes it; the settings are only kept.
    /// </summary>
    public class mwVideoCaptureWrapper : IDisposable
    {
        private readonly object sync = new object();
        private FileStream output;

        public event EventHandler AudioDeviceAdded;
        public event EventHandler AudioDeviceRemoved;

        public int VideoWidth { get; private set; }
        public int VideoHeight { get; private set; }
        public int InputWidth { get; private set; }
        public int InputHeight { get; private set; }
        public int SampleRate { get; private set; }
        public int BitRate { get; private set; }
        public int AudioDeviceIndex { get; private set; } = -1;
        public IVideoCaptureListener Listener { get; private set; }
        public bool CapturesAudio { get; private set; }

        public bool IsOpen()
        {
            lock (sync)
                return output != null;
        }

        public List<string> GetAvailableAudioDevices() => new List<string>();

        public void SetVideoSize(int width, int height)
        {
            VideoWidth = width;
            VideoHeight = height;
        }

        public void SetVideoInputSize(int width, int height)
        {
            InputWidth = width;
            InputHeight = height;
        }

        public void SetVideoSampleRate(int framesPerSecond) => SampleRate = framesPerSecond;

        public void SetVideoBitRate(int bitsPerSecond) => BitRate = bitsPerSecond;

        public void SetAudioDeviceIndex(int index) => AudioDeviceIndex = index;

        public void Start(string fileName, IVideoCaptureListener listener, bool captureAudio)
        {
            lock (sync)
            {
                if (output != null)
                    throw new InvalidOperationException("The capture is already running.");
                Listener = listener ?? throw new ArgumentNullException(nameof(listener));
                CapturesAudio = captureAudio;
                output = new FileStream(fileName, FileMode.Create, FileAccess.Write);
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                output?.Dispose();
                output = null;
                Listener = null;
            }
        }

        public void Dispose() => Stop();
    }
}
