// Stand-in for the sound level meter, a device on a serial port, for the tests on Linux. It opens
// a pseudo-terminal pair: the program opens PortName as the meter's port, and this side plays the
// meter. As an ESP32 it sends a level frame "[dB;freqCode;flatness;clipped]" every 100 ms; as a
// Svantek it answers each query "#2,i,1,S?;" with "#2,i,1,S<dB>;". Level is the level it reports
// (NaN: it sends nothing), and Garbage, when set, is sent in place of each frame or answer.
// Received keeps what the program wrote. Mono opens the pseudo-terminal as a serial port only with
// libmodemlines.so (modemlines.c) preloaded.
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace StandIns
{
    internal sealed class StandInMeter : IDisposable
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;
        private const string Query = "#2,i,1,S?;";

        [DllImport("libc")] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buffer, UIntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buffer, UIntPtr count);
        [DllImport("libc")] private static extern int close(int fd);

        private readonly int _master;
        private readonly bool _svantek;
        private readonly StringBuilder _received = new StringBuilder();
        private readonly Thread _thread;
        private volatile bool _stop;

        public StandInMeter(bool svantek, double level)
        {
            _svantek = svantek;
            Level = level;
            _master = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new InvalidOperationException("No pseudo-terminal for the stand-in meter.");
            PortName = Marshal.PtrToStringAnsi(ptsname(_master));
            _thread = new Thread(Run) { IsBackground = true };
            _thread.Start();
        }

        public string PortName { get; }
        public double Level { get; set; }
        public string Garbage { get; set; }
        public string Received { get { lock (_received) return _received.ToString(); } }

        private void Run()
        {
            var buffer = new byte[256];
            string rx = string.Empty;
            DateTime next = DateTime.UtcNow;
            while (!_stop)
            {
                long count = (long)read(_master, buffer, (UIntPtr)buffer.Length);
                if (count > 0)
                {
                    string text = Encoding.ASCII.GetString(buffer, 0, (int)count);
                    lock (_received) _received.Append(text);
                    rx += text;
                }
                if (_svantek)
                {
                    for (int q = rx.IndexOf(Query); q >= 0; q = rx.IndexOf(Query))
                    {
                        rx = rx.Substring(q + Query.Length);
                        Send("#2,i,1,S{0};");
                    }
                    if (rx.Length > Query.Length) rx = rx.Substring(rx.Length - Query.Length);
                }
                else if (DateTime.UtcNow >= next)
                {
                    next = DateTime.UtcNow.AddMilliseconds(100);
                    Send("[{0};0;1.00;0]\r\n");
                }
                Thread.Sleep(10);
            }
        }

        private void Send(string format)
        {
            string text = Garbage ?? (double.IsNaN(Level) ? null : string.Format(CultureInfo.InvariantCulture, format, Level.ToString("F1", CultureInfo.InvariantCulture)));
            if (text == null) return;
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            write(_master, bytes, (UIntPtr)bytes.Length);
        }

        public void Dispose()
        {
            _stop = true;
            _thread.Join();
            close(_master);
        }
    }
}
