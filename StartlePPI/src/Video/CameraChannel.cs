/*
 * Captures frames from one camera on a capture thread and reduces each to 8-bit grayscale. Each
 * frame is stored in a ring of slots stamped with latency-corrected host timestamps. A separate
 * encoder thread turns clip requests into Motion-JPEG AVI files. StartClip only records a pending
 * request under _clipLock. The next captured frame commits it, backfills pre-roll frames from the
 * ring, and later frames inside the window are copied into pooled buffers and queued as jobs. The
 * encoder thread gathers each clip's frames and waits for SubmitTrace's trace or a timeout once
 * the clip's capture closes. It then composes overlays, writes the AVI and raises ClipSaved.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using OpenCvSharp;

namespace StartlePPI.Video
{
    /// <summary>
    /// One camera (= one cubicle). Owns its own capture thread, ring buffer (which doubles
    /// as pre-roll storage), encoder thread and the AVI it writes for each event.
    ///
    /// Threading model
    /// ---------------
    ///   capture thread  : cap.Read (Y800) -> ring slot -> clip / preview bookkeeping
    ///   encoder thread  : overlay composition, JPEG encode, drives MjpegAviWriter
    /// Timestamps use System.Diagnostics.Stopwatch.GetTimestamp().
    /// </summary>
    public sealed class CameraChannel : IDisposable
    {
        /// <summary>Maximum frames waiting to be encoded. Beyond it we drop at the source
        /// instead of letting memory grow without bound.</summary>
        private const int MaxQueuedFrames = 600;

        /// <summary>
        /// Every timestamp in this class is in Stopwatch ticks and is divided by this to get
        /// milliseconds; with a frequency of 10,000,000, for example, 10,000 ticks is 1 ms.
        /// </summary>
        private static readonly double TicksPerMs = Stopwatch.Frequency / 1000.0;

        private readonly VideoSettings _settings;
        private readonly object _captureLock = new object();   // serialises capture loop vs camera dialog
        /// <summary>
        /// Guards _pendingClip and _activeClip, which StartClip callers, the capture thread
        /// (HandleClip) and the encoder thread (CheckClipTimeout, end of EncoderLoop) all touch.
        /// </summary>
        private readonly object _clipLock = new object();
        /// <summary>
        /// Set by Stop so that the 2 s and 3 s waits in CaptureLoop end at once instead of running
        /// out.
        /// </summary>
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);

        private CameraDevice _device;
        private CameraProps _props;

        // ---------------- identity / state ----------------
        public int Index { get; private set; }
        /// <summary>
        /// One-based label: Index 0 gives "Cubicle 1".
        /// </summary>
        public string DisplayName { get { return "Cubicle " + (Index + 1); } }

        /// <summary>
        /// True while a capture thread exists, even while it is waiting for a disconnected camera;
        /// IsStreaming tells whether frames are arriving.
        /// </summary>
        public bool IsOpen { get { return _captureThread != null; } }
        public bool IsStreaming { get; private set; }

        public string DeviceDescription { get; private set; }
        public string DevicePath { get { return _device != null ? _device.Path : null; } }
        public string LastError { get; private set; }

        public int Width { get { return _width; } }
        public int Height { get { return _height; } }

        public double MeasuredFps { get { return _measuredFps; } }
        /// <summary>
        /// Interlocked.Read because the 64-bit counter is written on the capture thread and read
        /// from others.
        /// </summary>
        public long FramesReceived { get { return Interlocked.Read(ref _framesReceived); } }
        public int ClipsSaved { get { return _clipsSaved; } }

        public bool IsRecording
        {
            get
            {
                // True from StartClip until the capture window of the clip closes; rendering on
                // the encoder thread may still be running after this turns false.
                lock (_clipLock) return _activeClip != null || _pendingClip != null;
            }
        }

        /// <summary>
        /// Read on the capture thread for every frame; HandlePreview also needs a PreviewFrame
        /// subscriber.
        /// </summary>
        public bool PreviewEnabled { get; set; }
        /// <summary>
        /// Milliseconds subtracted from each frame's host timestamp in ProcessFrame, so that frame
        /// times are moved back from delivery toward exposure.
        /// </summary>
        public double LatencyMs { get; set; }

        // ---------------- events ----------------
        public event Action<CameraChannel, byte[], int, int> PreviewFrame;   // raw Y800 copy
        /// <summary>
        /// Raised on the encoder thread by FinishClip, once per rendered clip, including clips with
        /// no frames (Frames = 0 and Error set); handler exceptions are swallowed.
        /// </summary>
        public event Action<CameraChannel, ClipResult> ClipSaved;
        public event Action<CameraChannel, string> StatusMessage;
        /// <summary>
        /// Raised on the capture thread with the channel's own CameraProps instance, which
        /// ReadBackProps keeps changing.
        /// </summary>
        public event Action<CameraChannel, CameraProps> PropsChanged;

        // ---------------- lifecycle ----------------

        public CameraChannel(int index, VideoSettings settings)
        {
            Index = index;
            _settings = settings;
            DeviceDescription = "(no camera)";
        }

        /// <summary>Starts capturing from the given camera.</summary>
        public void Start(CameraDevice device, CameraProps props)
        {
            // Tears down a running capture thread and its clip before switching device; the
            // encoder thread is kept, because StartEncoder returns early when one exists.
            Stop();
            _device = device;
            // A null argument gets defaults, so ApplyProps and ReadBackProps can always
            // dereference _props.
            _props = props ?? new CameraProps();
            DeviceDescription = device.Name;
            LastError = null;
            // The encoder queue must exist before frames arrive; the Enqueue methods silently drop
            // jobs while _jobs is null.
            StartEncoder();
            // Both reset before the thread starts; a flag or event left set by an earlier Stop
            // would end the new loop or its waits at once.
            _stopCapture = false;
            _stopEvent.Reset();
            _captureThread = new Thread(CaptureLoop)
            {
                IsBackground = true,
                Name = "VideoCapture C" + (Index + 1),
                Priority = ThreadPriority.AboveNormal
            };
            // STA apartment, as DirectShow is COM-based.
            _captureThread.SetApartmentState(ApartmentState.STA);
            _captureThread.Start();
        }

        public void Stop()
        {
            if (_captureThread != null)
            {
                // The flag ends the loops and the event wakes their waits; both are needed.
                _stopCapture = true;
                _stopEvent.Set();
                // After a 5 s timeout the background thread is abandoned, and only LastError
                // records it.
                if (!_captureThread.Join(5000)) LastError = "capture thread did not stop";
                _captureThread = null;
            }
            IsStreaming = false;
            // An open clip is closed and a pending, uncommitted clip is dropped.
            CloseActiveClip();
            _measuredFps = 0;
            _device = null;
            DeviceDescription = "(no camera)";
        }

        public void Dispose()
        {
            // Capture stops first so that Close jobs from CloseActiveClip are queued before
            // StopEncoder calls CompleteAdding.
            Stop();
            StopEncoder();
        }

        /// <summary>Asks the driver settings dialog to open on the capture thread.</summary>
        public void RequestSettingsDialog()
        {
            // Also turns on the 5 s read-back of exposure and gain in RunCapture; nothing here
            // turns it off again.
            _watchProps = true;
            // Only a flag: RunCapture checks it before each read, so the dialog opens only while
            // the camera is running.
            _settingsDialogRequested = true;
        }

        private void CloseActiveClip()
        {
            lock (_clipLock)
            {
                if (_activeClip != null)
                {
                    // The close is queued, so the encoder thread alone finishes clips; a dropped
                    // pending clip never raises ClipSaved.
                    EnqueueClose(_activeClip);
                    _activeClip = null;
                }
                _pendingClip = null;
            }
        }

        // ---------------- capture thread ----------------

        private void CaptureLoop()
        {
            // Makes the "not connected" message appear once per disconnection rather than every 3
            // s.
            bool announcedDisconnect = false;
            while (!_stopCapture)
            {
                // Looks the device up by path on every pass, so after a reconnect the current
                // index is used.
                var camIndex = CameraDevices.FindIndex(_device.Path);
                if (camIndex < 0)
                {
                    LastError = "camera not connected";
                    if (!announcedDisconnect) { RaiseStatus(DeviceDescription + " not connected, waiting..."); announcedDisconnect = true; }
                    _stopEvent.WaitOne(3000);
                    continue;
                }
                announcedDisconnect = false;

                VideoCapture cap = null;
                try
                {
                    // DirectShow backend.
                    cap = new VideoCapture(camIndex, VideoCaptureAPIs.DSHOW);
                    if (!cap.IsOpened())
                    {
                        LastError = "cannot open the camera (in use by another application?)";
                    }
                    else
                    {
                        ApplyProps(cap);
                        LastError = null;
                        RaiseStatus(DeviceDescription + " started");
                        // RunCapture returns on stop, after more than 100 failed reads in a row,
                        // or by throwing.
                        RunCapture(cap);
                    }
                }
                catch (Exception e)
                {
                    LastError = e.Message;
                }
                finally
                {
                    // Every exit from a capture run closes the active clip; a failing Release is
                    // ignored so that Dispose still runs.
                    IsStreaming = false;
                    CloseActiveClip();
                    if (cap != null) { try { cap.Release(); } catch { } cap.Dispose(); }
                }

                if (!_stopCapture)
                {
                    // Falls back to "stopped" when LastError is null, then waits 2 s or until Stop
                    // before reopening.
                    RaiseStatus(DeviceDescription + ": " + (LastError ?? "stopped") + " — retrying");
                    _stopEvent.WaitOne(2000);
                }
            }
        }

        private void ApplyProps(VideoCapture cap)
        {
            // The resolution is only requested when both sizes are set; a zero leaves the driver's
            // default.
            if (_settings.TargetWidth > 0 && _settings.TargetHeight > 0)
            {
                cap.Set(VideoCaptureProperties.FrameWidth, _settings.TargetWidth);
                cap.Set(VideoCaptureProperties.FrameHeight, _settings.TargetHeight);
            }
            if (_settings.TargetFps > 0) cap.Set(VideoCaptureProperties.Fps, _settings.TargetFps);

            // Unset properties leave the driver's values as they are.
            if (_props.Exposure.HasValue) cap.Set(VideoCaptureProperties.Exposure, _props.Exposure.Value);
            if (_props.Gain.HasValue) cap.Set(VideoCaptureProperties.Gain, _props.Gain.Value);
        }

        /// <summary>Reads back exposure / gain after the driver settings dialog and
        /// reports a change through PropsChanged.</summary>
        private void ReadBackProps(VideoCapture cap)
        {
            double e = cap.Get(VideoCaptureProperties.Exposure);
            double g = cap.Get(VideoCaptureProperties.Gain);

            bool changed = false;
            // NaN readings are skipped, and differences up to 1e-6 are not reported as a change.
            if (!double.IsNaN(e)) { if (_props.Exposure == null || Math.Abs(_props.Exposure.Value - e) > 1e-6) { _props.Exposure = e; changed = true; } }
            if (!double.IsNaN(g)) { if (_props.Gain == null || Math.Abs(_props.Gain.Value - g) > 1e-6) { _props.Gain = g; changed = true; } }

            // Handler exceptions are swallowed so the capture thread keeps running.
            if (changed) { var h = PropsChanged; if (h != null) { try { h(this, _props); } catch { } } }
        }

        private void RunCapture(VideoCapture cap)
        {
            var frame = new Mat();
            var gray = new Mat();
            // Counts consecutive failed reads; with the 10 ms sleep, more than 100 means at least
            // about 1 s without a frame before reopening.
            int badReads = 0;
            long lastPropsTicks = Stopwatch.GetTimestamp();
            // The FPS window restarts each time the camera is opened.
            _fpsWindowStartTs = Stopwatch.GetTimestamp();
            _fpsWindowFrames = 0;

            try
            {
                while (!_stopCapture)
                {
                    // The driver settings dialog is opened on the capture thread.
                    if (_settingsDialogRequested)
                    {
                        _settingsDialogRequested = false;
                        // A failure to open the dialog is ignored so capture goes on.
                        try { cap.Set(VideoCaptureProperties.Settings, 1); } catch { }
                    }

                    if (!cap.Read(frame) || frame.Empty())
                    {
                        if (++badReads > 100)
                        {
                            LastError = "no frames from the camera (disconnected?)";
                            break;
                        }
                        Thread.Sleep(10);
                        continue;
                    }
                    badReads = 0;

                    // Taken after Read returns, so it includes delivery delay; ProcessFrame
                    // subtracts LatencyMs from it.
                    long ts = Stopwatch.GetTimestamp();   // host clock, after delivery

                    // ---- pixel format: need a single-channel 8-bit image ----
                    Mat src = frame;
                    // Colour frames are converted into gray; single-channel frames pass through
                    // unchanged.
                    int ch = frame.Channels();
                    if (ch == 3)
                    {
                        Cv2.CvtColor(frame, gray, ColorConversionCodes.BGR2GRAY);
                        src = gray;
                    }
                    else if (ch == 4)
                    {
                        Cv2.CvtColor(frame, gray, ColorConversionCodes.BGRA2GRAY);
                        src = gray;
                    }
                    if (src.Depth() != MatType.CV_8U)              // 12/16-bit
                    {
                        // Scale 1/256 maps a 16-bit range onto 8 bits: 65535 becomes 255 and 4096
                        // becomes 16.
                        src.ConvertTo(gray, MatType.CV_8UC1, 1.0 / 256.0);
                        src = gray;
                    }

                    // Set only after a usable frame, so StartClip refuses clips until frames
                    // really arrive.
                    IsStreaming = true;

                    lock (_captureLock)
                    {
                        ProcessFrame(src, ts);
                    }

                    // At most every 5 s, once _watchProps is set, driver values are read back so
                    // that changes made in the dialog are noticed.
                    if (_watchProps && (ts - lastPropsTicks) / TicksPerMs > 5000)
                    {
                        lastPropsTicks = ts;
                        try { ReadBackProps(cap); } catch { }
                    }
                }
            }
            finally
            {
                frame.Dispose();
                gray.Dispose();
            }
        }

        private void ProcessFrame(Mat m, long ts)
        {
            int w = m.Cols, h = m.Rows;
            // The ring is built on the first frame and rebuilt whenever the frame size changes.
            EnsureRing(w, h);

            // ---------- ring: every frame, stamped on the host clock ----------
            RingSlot slot = _ring[_ringHead];
            CopyMat(m, slot.Data, w, h);
            // With LatencyMs 40, for example, the stored time is 40 ms earlier than delivery.
            slot.Ts = ts - (long)(LatencyMs * TicksPerMs);   // compensate the camera latency
            // A running count of frames this channel processed, not reset when the camera is
            // reopened.
            slot.DevFrame = ++_frameCounter;
            slot.Valid = true;
            // Kept before the head advances so HandleClip can walk backwards from this slot.
            int currentIndex = _ringHead;
            _ringHead = (_ringHead + 1) % _ring.Length;
            Interlocked.Increment(ref _framesReceived);
            // FPS uses the uncorrected delivery time.
            UpdateFps(ts);

            // ---------- clip bookkeeping ----------
            HandleClip(slot, currentIndex);

            // ---------- preview (decimated) ----------
            HandlePreview(slot, ts);
        }

        /// <summary>Handles both continuous and row-padded Mat buffers.</summary>
        private static void CopyMat(Mat m, byte[] dst, int w, int h)
        {
            IntPtr src = m.Data;
            // Continuous data is one block of w*h bytes; otherwise rows are copied one by one
            // using Step, e.g. w 640 with step 704 reads row y at y*704 and writes it at y*640.
            if (m.IsContinuous())
            {
                Marshal.Copy(src, dst, 0, w * h);
                return;
            }
            long step = m.Step();
            for (int y = 0; y < h; y++)
                Marshal.Copy(new IntPtr(src.ToInt64() + y * step), dst, y * w, w);
        }

        private void EnsureRing(int w, int h)
        {
            // Rebuilding drops all stored frames, so slots start invalid and give no pre-roll
            // until they are refilled.
            if (_ring != null && w == _width && h == _height) return;

            _width = w; _height = h;

            // Example: TargetFps 30 is raised to 60; RingSeconds 2 and PreMarginMs 500 give need =
            // max(2, 1.0) = 2, so 120 slots, about 36.9 MB at 640×480.
            double fps = Math.Max(_settings.TargetFps, 60);
            double need = Math.Max(Math.Max(0.5, _settings.RingSeconds), _settings.PreMarginMs / 1000.0 + 0.5);
            int slots = Math.Max(8, (int)Math.Ceiling(fps * need));

            var ring = new RingSlot[slots];
            for (int i = 0; i < slots; i++)
            {
                ring[i] = new RingSlot { Data = new byte[w * h] };
            }
            _ring = ring;
            _ringHead = 0;
            _previewBuf = new byte[w * h];
        }

        private void UpdateFps(long ts)
        {
            // Rates are measured over windows of at least 1 s: 31 frames in 1020 ms gives 30.4
            // fps.
            _fpsWindowFrames++;
            double ms = (ts - _fpsWindowStartTs) / TicksPerMs;
            if (ms >= 1000.0)
            {
                _measuredFps = _fpsWindowFrames * 1000.0 / ms;
                _fpsWindowFrames = 0;
                _fpsWindowStartTs = ts;
            }
        }

        // ---------------- clip windowing & encoding ----------------

        private void HandleClip(RingSlot current, int currentIndex)
        {
            // The same lock as StartClip, so a request cannot be swapped in while it is being
            // committed.
            lock (_clipLock)
            {
                // Commit a pending clip: backfill pre-roll from the ring.
                if (_pendingClip != null)
                {
                    // A new request closes a still-active clip early; clips never overlap.
                    if (_activeClip != null) EnqueueClose(_activeClip);
                    _activeClip = _pendingClip;
                    _pendingClip = null;
                    // Open is queued before any of the clip's frames so the encoder creates Result
                    // first.
                    EnqueueOpen(_activeClip);

                    if (_settings.PreMarginMs > 0)
                    {
                        int n = _ring.Length;
                        // Walks from the oldest slot to the newest, so pre-roll frames are queued
                        // in time order; with n 8 and currentIndex 2, back 7 gives slot 3 and back
                        // 1 gives slot 1.
                        for (int back = n - 1; back >= 1; back--)
                        {
                            int idx = (currentIndex - back + n) % n;
                            RingSlot s = _ring[idx];
                            if (!s.Valid) continue;
                            // The window is TStartIncl up to but excluding the current frame,
                            // which the block below queues.
                            if (s.Ts >= _activeClip.TStartIncl && s.Ts < current.Ts)
                                EnqueueFrame(_activeClip, s);
                        }
                    }
                }

                if (_activeClip != null)
                {
                    // The first frame past TEnd closes the clip and is not part of it.
                    if (current.Ts > _activeClip.TEnd)
                    {
                        EnqueueClose(_activeClip);
                        _activeClip = null;
                    }
                    else if (current.Ts >= _activeClip.TStartIncl)
                    {
                        EnqueueFrame(_activeClip, current);
                    }
                }
            }
        }

        /// <summary>
        /// Traces by event number; SubmitTrace writes them from any thread and the encoder thread's
        /// RenderReadyClips takes them.
        /// </summary>
        private readonly ConcurrentDictionary<int, ClipTrace> _traces = new ConcurrentDictionary<int, ClipTrace>();

        /// <summary>Queues a clip around the current moment. Returns false when the camera
        /// is not streaming.</summary>
        public bool StartClip(string filePath, int eventNumber, int stimulusType, double windowMs, ClipTiming timing)
        {
            if (!IsStreaming) return false;

            // The window is anchored on the host clock at this call: with PreMarginMs 200,
            // windowMs 500 and PostMarginMs 100 it runs from −200 to +600 ms.
            long cmd = Stopwatch.GetTimestamp();
            var req = new ClipRequest
            {
                FilePath = filePath,
                EventNumber = eventNumber,
                StimulusType = stimulusType,
                TCommand = cmd,
                TStartIncl = cmd - (long)(_settings.PreMarginMs * TicksPerMs),
                TEnd = cmd + (long)((windowMs + _settings.PostMarginMs) * TicksPerMs),
                DurationMs = windowMs,
                Timing = timing
            };

            ClipTrace stale;
            // An old trace under the same event number would otherwise be paired with this clip.
            _traces.TryRemove(eventNumber, out stale);   // drop a stale trace for this event number

            // Only one pending slot: a second StartClip before the next frame replaces the first,
            // which is never recorded.
            lock (_clipLock) { _pendingClip = req; }
            return true;
        }

        /// <summary>Hands over the trace of a clip's window. Safe to call before the clip
        /// file is closed.</summary>
        public void SubmitTrace(int eventNumber, ClipTrace trace)
        {
            // Overwrites an earlier trace for the same event number.
            _traces[eventNumber] = trace;
            // Keep the dictionary small.
            if (_traces.Count > 64)
            {
                // Only when more than 64 are kept, entries more than 32 below this event are
                // removed; at event 100, numbers 67 and lower go.
                foreach (var k in _traces.Keys)
                {
                    if (k < eventNumber - 32) { ClipTrace v; _traces.TryRemove(k, out v); }
                }
            }
        }

        /// <summary>
        /// Clips whose capture has closed and that wait for their trace; used only on the encoder
        /// thread.
        /// </summary>
        private readonly List<ClipRequest> _awaitingTrace = new List<ClipRequest>();

        // ---------------- encoding (dedicated thread) ----------------

        private void StartEncoder()
        {
            // One encoder per channel across Start and Stop; only Dispose ends it.
            if (_encoderThread != null) return;
            // A FIFO queue, so each clip's jobs are handled in the order Open, frames, Close.
            _jobs = new BlockingCollection<EncodeJob>(new ConcurrentQueue<EncodeJob>());
            _encoderThread = new Thread(EncoderLoop)
            {
                IsBackground = true,
                Name = "VideoEncoder C" + (Index + 1),
                Priority = ThreadPriority.BelowNormal
            };
            _encoderThread.SetApartmentState(ApartmentState.STA);
            _encoderThread.Start();
        }

        private void StopEncoder()
        {
            if (_encoderThread == null) return;
            // Lets the loop finish the queued jobs before it exits; the join waits up to 5 s.
            _jobs.CompleteAdding();
            _encoderThread.Join(5000);
            _encoderThread = null;
            _jobs = null;
        }

        private void EnqueueOpen(ClipRequest c)
        {
            var q = _jobs;
            // After CompleteAdding, jobs are dropped silently.
            if (q != null && !q.IsAddingCompleted) q.Add(new EncodeJob { Kind = JobKind.Open, Clip = c });
        }

        private void EnqueueClose(ClipRequest c)
        {
            var q = _jobs;
            if (q != null && !q.IsAddingCompleted) q.Add(new EncodeJob { Kind = JobKind.Close, Clip = c });
        }

        private void EnqueueFrame(ClipRequest c, RingSlot s)
        {
            var q = _jobs;
            if (q == null || q.IsAddingCompleted) return;

            // The count covers jobs of every clip; 600 frames at 640×480 is about 184 MB.
            if (q.Count > MaxQueuedFrames)
            {
                // Drop the incoming frame at the source (never the data already queued).
                if (c.Result != null) c.Result.DroppedInClip++;
                return;
            }

            int w = _width, h = _height;
            int n = w * h;
            // Rent may return a longer array; only the first n bytes are used, and each buffer
            // goes back to the pool after rendering or in EncoderLoop.
            byte[] copy = System.Buffers.ArrayPool<byte>.Shared.Rent(n);
            Buffer.BlockCopy(s.Data, 0, copy, 0, n);
            // The size at copy time travels with the job so RenderClip can skip frames of another
            // size.
            q.Add(new EncodeJob { Kind = JobKind.Frame, Clip = c, Data = copy, Width = w, Height = h, Ts = s.Ts, DevFrame = s.DevFrame });
        }

        private void EncoderLoop()
        {
            // Kept locally because StopEncoder sets _jobs to null.
            var q = _jobs;
            while (true)
            {
                EncodeJob job;
                bool got;
                // The 200 ms timeout gives an idle tick for clip timeouts and waiting renders even
                // when no jobs arrive.
                try { got = q.TryTake(out job, 200); }
                catch (InvalidOperationException) { break; }

                if (!got)
                {
                    // IsCompleted is only true after CompleteAdding and once the queue is empty,
                    // so queued jobs are handled first.
                    if (q.IsCompleted) break;
                    CheckClipTimeout();
                    RenderReadyClips(false);
                    continue;
                }

                try
                {
                    switch (job.Kind)
                    {
                        case JobKind.Open:
                            // The clip's result starts here; RenderClip and FinishClip fill in the
                            // rest.
                            job.Clip.Result = new ClipResult
                            {
                                Cubicle = Index,
                                EventNumber = job.Clip.EventNumber,
                                StimulusType = job.Clip.StimulusType,
                                FilePath = job.Clip.FilePath,
                                DurationMs = job.Clip.DurationMs
                            };
                            break;

                        case JobKind.Frame:
                            // Frames that arrive after the clip was closed, e.g. by
                            // CheckClipTimeout, go back to the pool.
                            if (job.Clip.CaptureClosed || job.Clip.Finished)
                                System.Buffers.ArrayPool<byte>.Shared.Return(job.Data);
                            else
                                job.Clip.Frames.Add(job);
                            break;

                        case JobKind.Close:
                            // Close does not render; it moves the clip to the list that waits for
                            // its trace.
                            MarkCaptureClosed(job.Clip);
                            break;
                    }
                }
                catch (Exception e)
                {
                    LastError = e.Message;
                    if (job.Clip != null && job.Clip.Result != null && job.Clip.Result.Error == null)
                        job.Clip.Result.Error = e.Message;
                }

                // Also checked after each job, so a trace arriving during steady capture is used
                // without waiting for an idle tick.
                RenderReadyClips(false);
            }

            // Capture ended while a clip was still open: close it and render everything
            // that is still waiting.
            ClipRequest act = null;
            // A clip still active at exit is closed, and force renders every waiting clip without
            // its trace.
            lock (_clipLock) { act = _activeClip; _activeClip = null; }
            if (act != null) MarkCaptureClosed(act);

            RenderReadyClips(true);
        }

        private void MarkCaptureClosed(ClipRequest c)
        {
            // Ignores a second close, e.g. a Close job after CheckClipTimeout has already closed
            // the clip.
            if (c.CaptureClosed || c.Finished) return;
            c.CaptureClosed = true;
            // The start of the TraceWaitMs timeout.
            c.ClosedAt = Stopwatch.GetTimestamp();
            _awaitingTrace.Add(c);
        }

        /// <summary>Renders clips once their trace has arrived or the wait expires.
        /// Called between jobs and from the encoder's idle tick, so it must stay cheap.</summary>
        private void RenderReadyClips(bool force)
        {
            if (_awaitingTrace.Count == 0) return;
            long now = Stopwatch.GetTimestamp();

            for (int i = 0; i < _awaitingTrace.Count; i++)
            {
                ClipRequest c = _awaitingTrace[i];
                ClipTrace t;
                bool have = _traces.TryGetValue(c.EventNumber, out t);
                // With TraceWaitMs 3000, a clip closed 3.1 s ago is rendered even without a trace.
                bool waited = (now - c.ClosedAt) / TicksPerMs > _settings.TraceWaitMs;

                // Without an overlay no trace is needed, so clips render as soon as they close.
                if (!have && !waited && !force && _settings.Overlay) continue;

                // Stepping i back after removal keeps the next clip from being skipped.
                _awaitingTrace.RemoveAt(i); i--;
                if (have) { ClipTrace dummy; _traces.TryRemove(c.EventNumber, out dummy); }

                try { RenderClip(c, have ? t : null); }
                catch (Exception e)
                {
                    LastError = e.Message;
                    if (c.Result != null && c.Result.Error == null) c.Result.Error = e.Message;
                }
                finally
                {
                    // In finally, so buffers go back to the pool and ClipSaved is raised even if
                    // rendering throws.
                    foreach (var f in c.Frames) System.Buffers.ArrayPool<byte>.Shared.Return(f.Data);
                    c.Frames.Clear();
                    FinishClip(c);
                }
            }
        }

        /// <summary>Builds and writes one clip: overlay composition + JPEG encode + AVI.</summary>
        private void RenderClip(ClipRequest c, ClipTrace trace)
        {
            // Nothing is written without a result or frames; FinishClip then reports an empty
            // clip.
            if (c.Result == null || c.Frames.Count == 0) return;

            // The first frame fixes the video size, and frames of another size are skipped.
            int w = c.Frames[0].Width;
            int h = c.Frames[0].Height;

            bool overlay = _settings.Overlay;
            // The panel is drawn inside frames taller than 260 px when OverlayInside is set;
            // otherwise 130 rows are added below, e.g. 640×240 becomes 640×370.
            bool inside = _settings.OverlayInside && h > 260;      // need room for the panel
            int frameH = overlay && !inside ? h + 130 : h;

            // Clamps quality to 10..100: 5 becomes 10, 120 becomes 100.
            int quality = Math.Max(10, Math.Min(100, _settings.JpegQuality));

            string dir = Path.GetDirectoryName(c.FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            c.Writer = new MjpegAviWriter(c.FilePath, w, frameH);
            c.FirstTs = c.Frames[0].Ts;
            c.LastTs = c.Frames[c.Frames.Count - 1].Ts;

            // Times are relative to the StartClip call, so pre-roll frames are negative, e.g.
            // about −200 with a 200 ms pre-margin.
            double firstMs = (c.FirstTs - c.TCommand) / TicksPerMs;
            double lastMs = (c.LastTs - c.TCommand) / TicksPerMs;

            // The trace spans the commanded window.
            if (trace != null && trace.Raw != null && trace.Raw.Length != 0 && c.Timing != null && c.Timing.WindowMs > 0)
                trace.SampleMs = c.Timing.WindowMs / trace.Raw.Length;

            // Built once per clip; the title holds the event number as four digits, e.g. E0007.
            using (var overlays = overlay
                ? new ClipOverlay(w, firstMs, lastMs,
                    DisplayName + "  E" + c.EventNumber.ToString("0000") + "  " + VideoManager.StimulusTypeName(c.StimulusType),
                    c.Timing, trace, _settings.AdcOffsetMs, _settings.OverlayThresholds, _settings.OverlayDetection)
                : null)
            using (var frame = new Mat(h, w, MatType.CV_8UC1))
            using (var bgr = new Mat(frameH, w, MatType.CV_8UC3))
            {
                var encParams = new ImageEncodingParam(ImwriteFlags.JpegQuality, quality);

                foreach (EncodeJob job in c.Frames)
                {
                    if (job.Width != w || job.Height != h) continue;   // frame size changed mid-clip

                    // Only w*h bytes are copied, since rented arrays may be longer.
                    Marshal.Copy(job.Data, 0, frame.Data, w * h);

                    double tms = (job.Ts - c.TCommand) / TicksPerMs;
                    if (overlays != null)
                        overlays.Compose(frame, bgr, tms, inside, _settings.OverlayOpacity / 100.0);
                    else
                        Cv2.CvtColor(frame, bgr, ColorConversionCodes.GRAY2BGR);

                    byte[] jpg;
                    // Each frame is encoded as its own JPEG and written as one AVI frame.
                    Cv2.ImEncode(".jpg", bgr, out jpg, encParams);
                    c.Writer.AddFrame(jpg, 0, jpg.Length);

                    // Frame times and numbers are only added for written frames, so both lists
                    // stay in step with the AVI.
                    c.Result.FrameTimesMs.Add(tms);
                    c.Result.DeviceFrameNumbers.Add(job.DevFrame);
                }
            }

            // Reached only when rendering completes without throwing.
            c.Result.HasTrace = trace != null;
        }

        /// <summary>Finishes the AVI and raises ClipSaved.</summary>
        private void FinishClip(ClipRequest c)
        {
            // Makes sure each clip is finished and reported once.
            if (c.Finished) return;
            c.Finished = true;

            // Builds a result to report when the clip never got one.
            if (c.Result == null)
            {
                c.Result = new ClipResult
                {
                    Cubicle = Index, EventNumber = c.EventNumber, StimulusType = c.StimulusType,
                    FilePath = c.FilePath, DurationMs = c.DurationMs
                };
            }
            ClipResult r = c.Result;

            if (c.Writer != null && c.Writer.FrameCount > 0)
            {
                int n = c.Writer.FrameCount;
                double spanMs = (c.LastTs - c.FirstTs) / TicksPerMs;
                // The rate comes from the timestamps: 31 frames over 1000 ms give 30 fps; one
                // frame or a zero span falls back to TargetFps or 30.
                double fps = n >= 2 && spanMs > 0 ? (n - 1) * 1000.0 / spanMs : (_settings.TargetFps > 0 ? _settings.TargetFps : 30);
                // The rate is supplied only at Close, after every frame has been written.
                try { c.Writer.Close(fps); }
                catch (Exception e)
                {
                    LastError = e.Message;
                    if (r.Error == null) r.Error = e.Message;
                }
                c.Writer = null;

                r.Frames = n;
                r.Fps = fps;
                r.FirstFrameMs = r.FrameTimesMs.Count > 0 ? r.FrameTimesMs[0] : 0;
                r.LastFrameMs = r.FrameTimesMs.Count > 0 ? r.FrameTimesMs[r.FrameTimesMs.Count - 1] : 0;
                // Counts only clips that wrote frames.
                _clipsSaved++;
            }
            else
            {
                // A writer with no frames is closed and its file deleted, ignoring errors.
                if (c.Writer != null) { try { c.Writer.Close(30); File.Delete(c.FilePath); } catch { } c.Writer = null; }
                r.Frames = 0;
                // An earlier error message is kept.
                if (r.Error == null) r.Error = "No frames received during the window";
            }

            var handler = ClipSaved;
            if (handler != null) { try { handler(this, r); } catch { } }
        }

        private void CheckClipTimeout()
        {
            ClipRequest c = null;
            lock (_clipLock)
            {
                // Closes a clip whose window ended more than 2 s ago, for when frames stopped and
                // HandleClip never saw one past TEnd.
                if (_activeClip != null && Stopwatch.GetTimestamp() > _activeClip.TEnd + (long)(2000 * TicksPerMs))
                {
                    c = _activeClip;
                    _activeClip = null;
                }
            }
            // Closed outside the lock; MarkCaptureClosed touches only encoder-thread state.
            if (c != null) MarkCaptureClosed(c);
        }

        // ---------------- state ----------------

        private Thread _captureThread;
        /// <summary>
        /// Volatile because other threads write these flags while the capture loop polls them.
        /// </summary>
        private volatile bool _stopCapture;
        private volatile bool _settingsDialogRequested;
        private volatile bool _watchProps;

        private ulong _frameCounter;
        private RingSlot[] _ring;
        private int _ringHead;
        private int _width, _height;

        /// <summary>
        /// Data holds w*h gray bytes; Valid is false until the slot is written after the ring is
        /// built.
        /// </summary>
        private sealed class RingSlot
        {
            public byte[] Data;
            public long Ts;
            public ulong DevFrame;
            public bool Valid;
        }

        /// <summary>
        /// StartClip sets the window fields; Writer, Result, Frames and the flags are handled on
        /// the encoder thread.
        /// </summary>
        private sealed class ClipRequest
        {
            public string FilePath;
            public int EventNumber;
            public int StimulusType;
            public long TCommand;
            /// <summary>
            /// TStartIncl and TEnd are Stopwatch ticks around TCommand.
            /// </summary>
            public long TStartIncl;
            public long TEnd;
            public double DurationMs;
            public ClipTiming Timing;
            public MjpegAviWriter Writer;
            public ClipResult Result;
            public long FirstTs;
            public long LastTs;
            public bool Finished;
            public bool CaptureClosed;
            public long ClosedAt;
            /// <summary>
            /// Holds every pooled frame of the clip until rendering, so memory grows with clip
            /// length.
            /// </summary>
            public List<EncodeJob> Frames = new List<EncodeJob>();
        }

        /// <summary>
        /// Pending means requested but not yet committed by a frame; active means collecting
        /// frames.
        /// </summary>
        private ClipRequest _pendingClip;
        private ClipRequest _activeClip;

        private enum JobKind { Open, Frame, Close }
        /// <summary>
        /// Data belongs to the job until it is returned to the pool.
        /// </summary>
        private struct EncodeJob
        {
            public JobKind Kind;
            public ClipRequest Clip;
            public byte[] Data;
            public int Width, Height;
            public long Ts;
            public ulong DevFrame;
        }
        private BlockingCollection<EncodeJob> _jobs;
        private Thread _encoderThread;

        // preview
        private byte[] _previewBuf;
        /// <summary>
        /// 0 means free and 1 means a preview is handed out; set with CompareExchange so only one
        /// preview is in flight.
        /// </summary>
        private int _previewBusy;
        private long _lastPreviewTs;

        // statistics
        private long _framesReceived;
        private long _fpsWindowStartTs;
        private long _fpsWindowFrames;
        private double _measuredFps;
        private int _clipsSaved;

        // ---------------- preview ----------------

        private void HandlePreview(RingSlot slot, long ts)
        {
            if (!PreviewEnabled || PreviewFrame == null) return;

            // PreviewFps 10 gives at least 100 ms between previews; 0 or less is treated as 1.
            double intervalMs = 1000.0 / Math.Max(1, _settings.PreviewFps);
            if ((ts - _lastPreviewTs) / TicksPerMs < intervalMs) return;
            if (Interlocked.CompareExchange(ref _previewBusy, 1, 0) != 0) return;   // UI still busy

            _lastPreviewTs = ts;
            // The single shared buffer is not written again until PreviewConsumed clears the busy
            // flag.
            Buffer.BlockCopy(slot.Data, 0, _previewBuf, 0, _width * _height);

            var handler = PreviewFrame;
            if (handler != null)
            {
                // Runs synchronously on the capture thread, so a slow handler delays capture.
                try { handler(this, _previewBuf, _width, _height); }
                catch { Interlocked.Exchange(ref _previewBusy, 0); }
            }
            else
            {
                // The subscriber went away between the checks, so the flag is released here.
                Interlocked.Exchange(ref _previewBusy, 0);
            }
        }

        /// <summary>Called once the preview buffer has been consumed.</summary>
        public void PreviewConsumed()
        {
            // Must follow every PreviewFrame call, otherwise previews stop.
            Interlocked.Exchange(ref _previewBusy, 0);
        }

        private void RaiseStatus(string msg)
        {
            var h = StatusMessage;
            if (h != null) { try { h(this, msg); } catch { } }
        }
    }

    /// <summary>
    /// A response trace for one clip, handed in through SubmitTrace and drawn by ClipOverlay.
    /// </summary>
    public sealed class ClipTrace
    {
        public int[] Raw;
        public int[] Codes;        // parallel to Raw; null if unavailable
        /// <summary>
        /// Default of 1 ms until RenderClip derives it from the commanded window.
        /// </summary>
        public double SampleMs = 1;    // ms per sample

        /// <summary>Adaptive trigger thresholds; NaN when not computed.</summary>
        public double ThDownRaw = double.NaN;
        /// <summary>
        /// NaN means not computed.
        /// </summary>
        public double ThUpRaw = double.NaN;
    }

    /// <summary>The stimulus timing that was commanded for the clip (ms).</summary>
    public sealed class ClipTiming
    {
        /// <summary>
        /// Commanded timings in milliseconds, passed to ClipOverlay; RenderClip also uses WindowMs
        /// for the trace sample step.
        /// </summary>
        public double PreRecMs;
        public double PrePulseMs;
        public double IpiMs;
        public double PulseMs;

        /// <summary>Length of the recorded window.</summary>
        public double WindowMs;
    }
}
