/*
 * The cameras' recording settings (size, rate, margins around each stimulus, JPEG quality and the
 * overlay drawn on the clips), a camera's own exposure and gain, and the result of one clip.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace StartlePPI.Video
{
    public sealed class VideoSettings
    {
        /// <summary>Folder under which each session's clips are written.</summary>
        public string OutputFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "StartlePPI", "Video");
        public int TargetWidth = 640;
        public int TargetHeight = 480;
        public double TargetFps = 60;
        public double PreviewFps = 10;
        /// <summary>Seconds of frames kept before a clip starts.</summary>
        public double RingSeconds = 2;
        public double PreMarginMs = 200;
        public double PostMarginMs = 200;
        /// <summary>How long a closed clip waits for its response trace before it is drawn without one.</summary>
        public double TraceWaitMs = 3000;
        public int JpegQuality = 85;
        public bool Overlay = true;
        public bool OverlayInside = true;
        public double OverlayOpacity = 80;
        public bool OverlayThresholds = true;
        public bool OverlayDetection = true;
        /// <summary>Delay of the load-cell samples against the frames, in ms.</summary>
        public double AdcOffsetMs;
    }

    /// <summary>Exposure and gain of one camera; null leaves the driver's value.</summary>
    public sealed class CameraProps
    {
        public double? Exposure;
        public double? Gain;
    }

    /// <summary>What one clip holds once it is written.</summary>
    public sealed class ClipResult
    {
        public int Cubicle;
        public int EventNumber;
        public int StimulusType;
        public string FilePath;
        public double DurationMs;
        public int Frames;
        public double Fps;
        public double FirstFrameMs;
        public double LastFrameMs;
        public int DroppedInClip;
        public bool HasTrace;
        public string Error;
        public List<double> FrameTimesMs = new List<double>();
        public List<ulong> DeviceFrameNumbers = new List<ulong>();
    }
}
