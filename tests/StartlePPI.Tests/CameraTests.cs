/*
 * Tests the video code's clip recording. The first test composes twelve overlaid grey frames,
 * encodes each one as a JPEG into an AVI, and reads the file back through OpenCV's VideoCapture.
 * The second points the options file at a temporary file and checks which values
 * VideoManager.LoadSettings takes from it. The third checks that a channel without a camera
 * refuses to start a clip.
 */
using System;
using System.IO;
using System.Linq;
using OpenCvSharp;
using StartlePPI.Video;
using Xunit;

namespace StartlePPI.Tests
{
    public class CameraTests
    {
        [Fact]
        public void AClipIsWrittenWithItsOverlayAndReadsBack()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".avi");
            var timing = new ClipTiming { PreRecMs = 100, PulseMs = 40, WindowMs = 300 };
            // Samples 121 to 159 sit at 2148, above the upper threshold of 2056, so the trace has
            // a response to draw; all other samples stay at 2048, between the two thresholds.
            var trace = new ClipTrace { Raw = Enumerable.Range(0, 300).Select(i => i > 120 && i < 160 ? 2148 : 2048).ToArray(), ThDownRaw = 2040, ThUpRaw = 2056 };
            var writer = new MjpegAviWriter(path, 320, 240);
            using (var overlay = new ClipOverlay(320, -100, 400, "Cubicle 1  E0001  " + VideoManager.StimulusTypeName(2), timing, trace, 0, true, true))
            using (var frame = new Mat(240, 320, MatType.CV_8UC1, new Scalar(90)))
            using (var bgr = new Mat(240, 320, MatType.CV_8UC3))
                for (int i = 0; i < 12; i++)
                {
                    overlay.Compose(frame, bgr, i * 40 - 100, true, 0.8);
                    Cv2.ImEncode(".jpg", bgr, out byte[] jpg);
                    writer.AddFrame(jpg, 0, jpg.Length);
                }
            // The 25 passed here is the frame rate that the read-back check below expects to find
            // in the file.
            writer.Close(25);

            using (var capture = new VideoCapture(path))
            using (var image = new Mat())
            {
                Assert.True(capture.IsOpened());
                Assert.Equal(12, (int)capture.Get(VideoCaptureProperties.FrameCount));
                Assert.Equal(25, capture.Fps, 1);
                Assert.True(capture.Read(image));
                Assert.Equal(new Size(320, 240), image.Size());
                // The overlay's panel changes the bottom of the grey frame.
                Assert.NotEqual(90, image.At<Vec3b>(235, 160).Item0);
            }
        }

        [Fact]
        public void ClipSettingsComeFromTheVideoSectionOfTheOptionsFile()
        {
            string saved = StartlePPI.Classes.IniFile.FileName;
            // LoadSettings reads the file named by IniFile.FileName, so the test swaps in a
            // temporary file and restores the saved path in finally.
            StartlePPI.Classes.IniFile.FileName = Path.GetTempFileName();
            try
            {
                // TargetFps appears twice, and the check for 30 shows the [Video] value wins;
                // JpegQuality=high is not a number, so the quality read just before loading must
                // stay as it was.
                File.WriteAllLines(StartlePPI.Classes.IniFile.FileName, new[] { "[CamerasWindow]", "TargetFps=5", "[Video]", "TargetFps=30", "Overlay=0", "PreMarginMs=150.5", "JpegQuality=high" });
                int quality = VideoManager.Settings.JpegQuality;
                VideoManager.LoadSettings();
                Assert.Equal(30, VideoManager.Settings.TargetFps);
                Assert.False(VideoManager.Settings.Overlay);
                Assert.Equal(150.5, VideoManager.Settings.PreMarginMs);
                Assert.Equal(quality, VideoManager.Settings.JpegQuality);
            }
            finally { StartlePPI.Classes.IniFile.FileName = saved; }
        }

        [Fact]
        public void ACubicleWithoutACameraRecordsNoClip()
        {
            var channel = new CameraChannel(0, new VideoSettings());
            Assert.False(channel.IsStreaming);
            // StartClip returns false, rather than throwing, when the channel has no camera
            // streaming.
            Assert.False(channel.StartClip(Path.GetTempFileName(), 1, 2, 300, new ClipTiming()));
        }
    }
}
