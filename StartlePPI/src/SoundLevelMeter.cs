/*
 * Drives an external sound level meter of one of two kinds over a serial port at 115200 baud, 8N1.
 * The ESP32 streams frames "[dB;freqCode;flatness;clipped]" that TryTakeReading cuts out of
 * received text, while the Svantek is polled by ReadSvantekOnce and answers with comma-separated
 * text. Find locates the port, and Open reopens it and starts a Svantek measurement through
 * KeepAwake. Read, ReadStable and ReadAverage then take single, settled or averaged readings, and
 * Dispose stops the Svantek and releases the port. Every wait is a polling loop with Thread.Sleep,
 * so these calls block their thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace StartlePPI
{
    /// <summary>Which external sound level meter (USB serial console) is wired up.</summary>
    internal enum SoundCheckMeterKind { Esp32, Svantek }

    /// <summary>Power average of the readings over a time window.</summary>
    internal struct SoundCheckAverage
    {
        /// <summary>
        /// Power-averaged level; NaN together with Min and Max when Count is 0.
        /// </summary>
        public double Db;
        public double Min;
        public double Max;
        public int Count;

        /// <summary>
        /// Example: Db 67.4, Min 60, Max 70, Count 2 gives "67.4 dBA (min 60.0, max 70.0, 2
        /// readings)".
        /// </summary>
        public string Describe()
        {
            if (Count == 0 || double.IsNaN(Db)) return "no reading";
            return Db.ToString("F1", CultureInfo.InvariantCulture) + " dBA (min " + Min.ToString("F1", CultureInfo.InvariantCulture) +
                   ", max " + Max.ToString("F1", CultureInfo.InvariantCulture) + ", " + Count + " readings)";
        }
    }

    /// <summary>
    /// What one reading says about itself, parsed from the level frame's fields.
    /// </summary>
    internal struct SoundCheckReading
    {
        public double Db;
        /// <summary>
        /// Set from any non-zero overload field of an ESP32 frame; Svantek readings leave it false.
        /// </summary>
        public bool Clipped;
        /// <summary>
        /// FreqCode and Flatness hold -1 and NaN when their frame field does not parse, and for
        /// every Svantek reading.
        /// </summary>
        public int FreqCode;
        public double Flatness;
        /// <summary>
        /// Set only by ReadStable when it stopped before the readings settled.
        /// </summary>
        public bool Unstable;

        /// <summary>
        /// Db is NaN, so callers test for a missing reading with double.IsNaN.
        /// </summary>
        public static SoundCheckReading None => new SoundCheckReading { Db = double.NaN, Clipped = false, FreqCode = -1, Flatness = double.NaN };
    }

    /// <summary>
    /// Talks to the external sound level meter (ESP32 or Svantek) over a serial port
    /// for the Sound Verification page.
    /// </summary>
    internal sealed class SoundCheckMeter : IDisposable
    {
        /// <summary>
        /// Null until Open and again after Dispose; Read, ReadStable, ReadAverage and KeepAwake
        /// need it open.
        /// </summary>
        private SerialPort _port;
        /// <summary>
        /// MinValue makes the first unforced KeepAwake send the start sequence.
        /// </summary>
        private DateTime _lastStart = DateTime.MinValue;

        public const SoundCheckMeterKind DefaultKind = SoundCheckMeterKind.Esp32;

        public SoundCheckMeterKind Kind { get; }
        public string Name => KindName(Kind);

        public SoundCheckMeter(SoundCheckMeterKind kind) { Kind = kind; }

        /// <summary>
        /// Any kind other than Esp32 is named SV971.
        /// </summary>
        public static string KindName(SoundCheckMeterKind kind)
        {
            return kind == SoundCheckMeterKind.Esp32 ? "ESP32" : "SV971";
        }

        private static SerialPort NewPort(string portName, SoundCheckMeterKind kind)
        {
            // RTS is raised only for the Svantek. Input is taken by polling BytesToRead and
            // ReadExisting.
            return new SerialPort(portName, 115200, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                WriteTimeout = 1000,
                ReadTimeout = 500,
                RtsEnable = kind == SoundCheckMeterKind.Svantek,
            };
        }

        /// <summary>
        /// Takes a complete reading frame "[dB;freqCode;flatness;clipped]" out of the
        /// received text. Consumed text is removed; an unfinished frame is kept for the next call.
        /// </summary>
        private static bool TryTakeReading(ref string rx, out SoundCheckReading reading)
        {
            // Example: rx "3.1;0]x[72.4;5;0.9;0][71" first drops "3.1;0]", since no '[' precedes
            // it. It then parses 72.4 dB with freqCode 5 and flatness 0.9 and leaves "[71" in rx.
            reading = SoundCheckReading.None;
            if (rx == null) return false;
            while (true)
            {
                int close = rx.IndexOf(']');
                if (close < 0)
                {
                    break;
                }
                // The nearest '[' before the ']' opens the frame, so after a broken start such as
                // "[7[72;...]" only the last bracket counts.
                int open = rx.LastIndexOf('[', close);
                string body = open >= 0 ? rx.Substring(open + 1, close - open - 1) : string.Empty;
                // Text up to the ']' is consumed whether or not it parses, so a bad frame is
                // dropped and the loop tries the next one.
                rx = rx.Substring(close + 1);
                string[] fields = body.Trim().Split(';');
                double db;
                int clipped;
                // Only dB and the clipped flag must parse; a bad freqCode or flatness still yields
                // a reading, with -1 or NaN in those fields.
                if (open >= 0 && fields.Length == 4 &&
                    double.TryParse(fields[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out db) &&
                    int.TryParse(fields[3].Trim(), out clipped))
                {
                    reading.Db = db;
                    reading.Clipped = clipped != 0;
                    int freqCode;
                    reading.FreqCode = int.TryParse(fields[1].Trim(), out freqCode) ? freqCode : -1;
                    double flatness;
                    reading.Flatness = double.TryParse(fields[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out flatness) ? flatness : double.NaN;
                    return true;
                }
            }
            // No complete frame is left: keep only the tail from the last '[' as a partial frame,
            // or nothing if there is none.
            int lastOpen = rx.LastIndexOf('[');
            rx = lastOpen >= 0 ? rx.Substring(lastOpen) : string.Empty;
            return false;
        }

        /// <summary>
        /// Looks for the meter on the free serial ports. The ESP32 ports are all opened at once
        /// and listened to for a level frame; the Svantek ports are asked one at a time (last port
        /// first). Ports in <paramref name="skipPorts"/> are never opened.
        /// </summary>
        public static string Find(SoundCheckMeterKind kind, Action<string> progress, CancellationToken token, ICollection<string> skipPorts)
        {
            return kind == SoundCheckMeterKind.Esp32 ? FindEsp32(progress, token, skipPorts) : FindSvantek(progress, token, skipPorts);
        }

        private static string FindEsp32(Action<string> progress, CancellationToken token, ICollection<string> skipPorts)
        {
            var open = new List<SerialPort>();
            string found = null;
            try
            {
                // Ports that fail to open, for example ones already in use, are disposed and
                // skipped.
                foreach (string name in SerialPort.GetPortNames())
                {
                    if (skipPorts != null && skipPorts.Contains(name)) continue;
                    SerialPort port = NewPort(name, SoundCheckMeterKind.Esp32);
                    try
                    {
                        port.Open();
                        // Drops bytes received before the search, so only frames sent now count.
                        port.DiscardInBuffer();
                        open.Add(port);
                    }
                    catch { port.Dispose(); }
                }
                if (open.Count == 0) return null;
                if (progress != null) progress("Searching the ESP32 Sound Level Meter...");
                // One receive buffer per port. Each starts null, and += on a null string gives
                // just the text read.
                var rx = new string[open.Count];
                DateTime start = DateTime.UtcNow;
                // All open ports are polled in turn every 20 ms for up to 8 s; the first to
                // deliver a whole valid frame wins.
                while (found == null && (DateTime.UtcNow - start).TotalMilliseconds < 8000 && !token.IsCancellationRequested)
                {
                    for (int i = 0; i < open.Count && found == null; i++)
                    {
                        try
                        {
                            if (open[i].BytesToRead > 0)
                            {
                                rx[i] += open[i].ReadExisting();
                                SoundCheckReading r;
                                if (TryTakeReading(ref rx[i], out r)) found = open[i].PortName;
                            }
                        }
                        catch { /* dropped USB device */ }
                    }
                    Thread.Sleep(20);
                }
            }
            finally
            {
                // Every port, the found one included, is closed here; the caller reopens the
                // returned name with Open.
                foreach (SerialPort port in open)
                {
                    try { if (port.IsOpen) port.Close(); } catch { }
                    port.Dispose();
                }
            }
            if (found != null) Thread.Sleep(200); // let the device settle before it is opened again
            return found;
        }

        private static string FindSvantek(Action<string> progress, CancellationToken token, ICollection<string> skipPorts)
        {
            // Ports are probed one at a time in reverse name order, each for up to 2 s, so a long
            // port list makes this search slow.
            foreach (string name in SerialPort.GetPortNames().Reverse())
            {
                if (token.IsCancellationRequested) return null;
                if (skipPorts != null && skipPorts.Contains(name)) continue;
                if (progress != null) progress("Searching the Svantek Sound Level Meter on port " + name + "...");
                SerialPort port = NewPort(name, SoundCheckMeterKind.Svantek);
                bool match = false;
                try
                {
                    port.Open();
                    Thread.Sleep(10); // let the USB serial adapter come up before the first write
                    port.DiscardInBuffer();
                    var rx = string.Empty;
                    // This is the query ReadSvantekOnce uses. A reply such as "#2,i,1,S76.45;"
                    // ends with ';' and starts with "#2", which is what makes a match.
                    port.Write("#2,i,1,S?;"); // if this is a Svantek, its console answers to this
                    DateTime start = DateTime.UtcNow;
                    while ((DateTime.UtcNow - start).TotalMilliseconds < 2000 && !token.IsCancellationRequested)
                    {
                        if (port.BytesToRead > 0)
                        {
                            rx += port.ReadExisting();
                            // The reply is judged only once it ends with ';'; a port that never
                            // sends one runs out the 2 s and is not a match.
                            if (rx.EndsWith(";"))
                            {
                                match = rx.Length > 4 && rx.StartsWith("#2");
                                break;
                            }
                        }
                        Thread.Sleep(10);
                    }
                }
                catch { /* a port that cannot be opened is simply not the meter */ }
                finally
                {
                    try { if (port.IsOpen) port.Close(); } catch { }
                    port.Dispose();
                }
                if (match) return name;
            }
            return null;
        }

        /// <summary>Opens the port and, for the Svantek, starts the measurement.</summary>
        public void Open(string portName)
        {
            // SerialPort.Open throws if the port cannot be opened, and _port then holds the
            // unopened port.
            _port = NewPort(portName, Kind);
            _port.Open();
            // Forced so a Svantek starts measuring at once; for the ESP32 this does nothing.
            KeepAwake(true);
        }

        /// <summary>
        /// Svantek only: sends the start sequence again when forced or when the last one is
        /// more than a minute old, then waits a second for the meter.
        /// </summary>
        public void KeepAwake(bool force = false)
        {
            // The ESP32 gets no start command. For the Svantek the start sequence is resent when
            // forced or 60 s after the last one, and the one-second wait gives the meter time to
            // begin before readings are requested.
            if (Kind == SoundCheckMeterKind.Svantek && (force || (DateTime.UtcNow - _lastStart).TotalSeconds > 60))
            {
                _port.Write("#1,S1,M1,Y0,T0;");
                Thread.Sleep(1000);
                // Stamped after the wait, so the 60 s count starts once the meter has had its
                // second.
                _lastStart = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// ESP32: waits up to 3 seconds for the next level frame.
        /// Svantek: averages five consecutive readings that agree within 0.2 dB (at most 20 tries).
        /// </summary>
        public SoundCheckReading Read()
        {
            var result = SoundCheckReading.None;
            if (Kind == SoundCheckMeterKind.Esp32)
            {
                // Discarding first means an old buffered frame is never returned. If no frame
                // arrives within 3 s, the result stays None with a NaN Db.
                _port.DiscardInBuffer();
                string rx = string.Empty;
                DateTime start = DateTime.UtcNow;
                while ((DateTime.UtcNow - start).TotalMilliseconds < 3000)
                {
                    if (_port.BytesToRead > 0)
                    {
                        rx += _port.ReadExisting();
                        if (TryTakeReading(ref rx, out result))
                        {
                            break;
                        }
                    }
                    Thread.Sleep(10);
                }
            }
            else
            {
                double sum = 0;
                double last = 0;
                int count = 0;
                // Collects a run of valid readings, each within 0.2 dB of the one before; a bigger
                // step restarts the run with the new reading. Example: 70.0, 70.1, 70.5 restarts
                // at 70.5. After 20 queries the mean of the current run is returned, even if it is
                // shorter than five.
                for (int i = 0; i < 20 && count < 5; i++)
                {
                    double db = ReadSvantekOnce();
                    if (!double.IsNaN(db))
                    {
                        if (count > 0 && Math.Abs(db - last) >= 0.2)
                        {
                            count = 0;
                            sum = 0;
                        }
                        sum += db;
                        count++;
                        last = db;
                    }
                }
                // With no valid reading Db stays NaN. Svantek results carry only Db, with FreqCode
                // -1 and Clipped false.
                if (count > 0)
                {
                    result.Db = sum / count;
                }
            }
            return result;
        }

        /// <summary>
        /// Reads until the last readings (3 for the ESP32, 5 for the Svantek) agree within
        /// 0.5 / 0.3 dB and returns their mean. After <paramref name="maxMs"/> or cancellation
        /// the mean of what was collected is returned, marked unstable.
        /// </summary>
        public SoundCheckReading ReadStable(int maxMs, CancellationToken token)
        {
            bool esp32 = Kind == SoundCheckMeterKind.Esp32;
            // The ESP32 needs 3 readings within 0.5 dB and the Svantek 5 within 0.3 dB, judged on
            // a sliding window of the latest readings.
            int required = esp32 ? 3 : 5;
            double maxSpread = esp32 ? 0.5 : 0.3;
            var buffer = new List<SoundCheckReading>();
            string rx = string.Empty;
            if (esp32) _port.DiscardInBuffer();
            DateTime start = DateTime.UtcNow;
            while ((DateTime.UtcNow - start).TotalMilliseconds < maxMs && !token.IsCancellationRequested)
            {
                SoundCheckReading one = SoundCheckReading.None;
                if (esp32)
                {
                    bool got = false;
                    if (_port.BytesToRead > 0) { rx += _port.ReadExisting(); got = TryTakeReading(ref rx, out one); }
                    // No whole frame yet: wait 10 ms and poll again without touching the window.
                    if (!got) { Thread.Sleep(10); continue; }
                }
                else
                {
                    DateTime sentAt = DateTime.UtcNow;
                    one.Db = ReadSvantekOnce();
                    // Paces Svantek queries about 0.5 s apart, so five settled readings take
                    // roughly 2 s or more.
                    int remain = 500 - (int)(DateTime.UtcNow - sentAt).TotalMilliseconds; // ~0.5 s between readings
                    if (remain > 0) Thread.Sleep(remain);
                }
                // A failed Svantek query gives NaN and is skipped without clearing the window.
                if (double.IsNaN(one.Db)) continue;
                buffer.Add(one);
                if (buffer.Count > required) buffer.RemoveAt(0);
                // Example for the ESP32: 71.2, 71.6 and 71.4 span 0.4 dB, within 0.5, so the
                // result is 71.4 dB marked stable.
                if (buffer.Count == required && buffer.Max(x => x.Db) - buffer.Min(x => x.Db) <= maxSpread)
                    return MeanReading(buffer, false);
            }
            // Time is up or the token was cancelled: return the mean of whatever the window holds,
            // marked unstable.
            return MeanReading(buffer, true);
        }

        private static SoundCheckReading MeanReading(List<SoundCheckReading> list, bool unstable)
        {
            if (list.Count == 0) { SoundCheckReading none = SoundCheckReading.None; none.Unstable = unstable; return none; }
            // FreqCode and Flatness come from the newest reading; Db is the arithmetic mean, and
            // Clipped is set if any reading was clipped.
            SoundCheckReading result = list[list.Count - 1];
            result.Db = list.Average(x => x.Db);
            result.Clipped = list.Any(x => x.Clipped);
            result.Unstable = unstable;
            return result;
        }

        /// <summary>
        /// Power-averages the readings over <paramref name="durationMs"/> (clipped ESP32 frames
        /// left out) and reports min, max and count.
        /// </summary>
        public SoundCheckAverage ReadAverage(int durationMs, CancellationToken token)
        {
            // Levels are averaged as powers: 10*log10 of the mean of 10^(L/10). Example: 60 and 70
            // dB give 10*log10(5.5*10^6), about 67.4 dB, not the arithmetic 65.
            double sumPower = 0;
            double min = double.MaxValue;
            double max = double.MinValue;
            int count = 0;

            DateTime start = DateTime.UtcNow;
            if (Kind == SoundCheckMeterKind.Esp32)
            {
                _port.DiscardInBuffer();
                string rx = string.Empty;
                while ((DateTime.UtcNow - start).TotalMilliseconds < durationMs && !token.IsCancellationRequested)
                {
                    if (_port.BytesToRead > 0)
                    {
                        rx += _port.ReadExisting();
                        SoundCheckReading r;
                        // Drains every complete frame in the received text, so frames that arrive
                        // together are all counted.
                        while (TryTakeReading(ref rx, out r))
                        {
                            // Overloaded frames are left out of the power sum, Min, Max and Count.
                            if (double.IsNaN(r.Db) || r.Clipped)
                            {
                                continue;
                            }
                            sumPower += Math.Pow(10, r.Db / 10);
                            min = Math.Min(min, r.Db);
                            max = Math.Max(max, r.Db);
                            count++;
                        }
                    }
                    Thread.Sleep(10);
                }
            }
            else
            {
                while ((DateTime.UtcNow - start).TotalMilliseconds < durationMs && !token.IsCancellationRequested)
                {
                    DateTime sentAt = DateTime.UtcNow;
                    double db = ReadSvantekOnce();
                    if (!double.IsNaN(db))
                    {
                        sumPower += Math.Pow(10, db / 10);
                        min = Math.Min(min, db);
                        max = Math.Max(max, db);
                        count++;
                    }
                    int remain = 500 - (int)(DateTime.UtcNow - sentAt).TotalMilliseconds;
                    if (remain > 0) Thread.Sleep(remain); // ~0.5 s between readings
                }
            }
            // With no counted reading, Db, Min and Max stay NaN, which Describe reports as "no
            // reading".
            var average = new SoundCheckAverage { Db = double.NaN, Min = double.NaN, Max = double.NaN, Count = count };
            if (count > 0)
            {
                average.Db = 10 * Math.Log10(sumPower / count);
                average.Min = min;
                average.Max = max;
            }
            return average;
        }

        /// <summary>One reading from the Svantek call-based protocol: "#2,i,1,S?;" answered by "#2,i,1,S76.45;" (possibly not terminated).</summary>
        private double ReadSvantekOnce()
        {
            // Stale bytes are discarded so the parse sees only text received after this query.
            _port.DiscardInBuffer();
            _port.Write("#2,i,1,S?;");
            string rx = string.Empty;
            DateTime start = DateTime.UtcNow;
            // Waits up to 2 s for the ';'; a reply that stops without one is still parsed from
            // what arrived.
            while ((DateTime.UtcNow - start).TotalMilliseconds < 2000)
            {
                if (_port.BytesToRead > 0)
                {
                    rx += _port.ReadExisting();
                    if (rx.EndsWith(";")) break;
                }
                Thread.Sleep(10);
            }
            // Splits "#2,i,1,S76.45;" into four parts; the fourth, without its S and trailing ';',
            // parses as 76.45. An empty or short reply, or a fourth part without the S, gives NaN.
            string[] parts = rx.Split(',');
            double db;
            if (parts.Length > 3 && parts[3].StartsWith("S") &&
                double.TryParse(parts[3].Substring(1).TrimEnd(';'), NumberStyles.Number, CultureInfo.InvariantCulture, out db))
            {
                return db;
            }
            return double.NaN;
        }

        public void Dispose()
        {
            try
            {
                // Errors while stopping or closing are swallowed so the port is still disposed; a
                // second call finds _port null and does nothing.
                if (_port != null && _port.IsOpen)
                {
                    if (Kind == SoundCheckMeterKind.Svantek)
                    {
                        _port.Write("#1,S0;"); // stop the measurement we left running
                        Thread.Sleep(200);
                    }
                    _port.Close();
                }
            }
            catch { }
            if (_port != null) _port.Dispose();
            _port = null;
        }
    }
}
