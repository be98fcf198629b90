// Stand-in for a startle chamber's board behind an FTDI unit. It is no device: it takes the
// packets that the program writes (a 0x8F separator, then the packet with its XOR checksum last)
// and answers the way StartlePPI reads a board: the connection check (0x0A) with a 29-byte status,
// the board setup read (0x11) with 10 bytes, a setup write (0x12) and the recording settings
// (0x0C) are kept, and a stimulus in an output packet (0x0B with the 0x80 bit) is answered with
// trial data (0x0D): a load cell at 2048 with a little noise and, when the pulse sounds, a startle
// that peaks 20 ms after the pulse at a sixteenth of the pulse amplitude word, halved after a
// prepulse. Firmware blocks (0x14) inside its flash (0x08000000-0x0807FFFF) are taken and
// counted, and the end of an update (0x15) is accepted when its byte count and sum match what came;
// both answer with 4 bytes, [2] 0 for accepted. Packets with a wrong checksum are dropped.
using System;
using System.Collections.Generic;
using System.Threading;

namespace FTD2XX_NET
{
    internal class StandInChamber
    {
        private readonly List<byte> _rx = new List<byte>();
        private readonly byte[] _setup = { 60, 1, 0, 0, 0, 0 };
        private int _preRecording = 100, _captureWindow = 500;
        private uint _firmwareCount, _firmwareSum;

        internal EventWaitHandle DataEvent;

        internal int Available { get { lock (_rx) return _rx.Count; } }

        internal void Purge() { lock (_rx) _rx.Clear(); }

        internal int Read(byte[] buffer, int count)
        {
            lock (_rx)
            {
                count = Math.Min(count, _rx.Count);
                _rx.CopyTo(0, buffer, 0, count);
                _rx.RemoveRange(0, count);
                return count;
            }
        }

        private static int Word(byte[] p, int i) => p[i] << 8 | p[i + 1];

        internal void Receive(byte[] frame, int count)
        {
            if (count < 4 || frame[0] != 0x8F) return;
            var p = new byte[count - 1];
            Array.Copy(frame, 1, p, 0, p.Length);
            byte crc = 0;
            for (int i = 0; i < p.Length - 1; i++) crc ^= p[i];
            if (crc != p[p.Length - 1]) return;
            switch (p[1])
            {
                case 0x0A:
                    var status = new byte[29];
                    status[0] = 0x01;
                    status[1] = 0x0F;
                    status[4] = 3;
                    status[9] = p[4];
                    status[10] = p[3];
                    status[27] = 0x01;
                    Reply(status);
                    break;
                case 0x0C:
                    _captureWindow = Word(p, 3);
                    _preRecording = Word(p, 5);
                    break;
                case 0x0B:
                    if ((p[3] & 0x80) != 0) Reply(Trial(p));
                    break;
                case 0x11:
                    var setup = new byte[10];
                    setup[0] = 0x01;
                    setup[1] = 0x11;
                    setup[2] = 10;
                    Array.Copy(_setup, 0, setup, 3, 6);
                    Reply(setup);
                    break;
                case 0x12:
                    Array.Copy(p, 3, _setup, 0, 6);
                    break;
                case 0x14:
                    uint address = (uint)(Word(p, 3) << 16 | Word(p, 5));
                    bool inFlash = address >= 0x08000000 && address + p[7] <= 0x08080000;
                    for (int i = 0; inFlash && i < p[7]; i++) _firmwareSum += p[8 + i];
                    if (inFlash) _firmwareCount += p[7];
                    Reply(new byte[] { 0x01, 0x14, (byte)(inFlash ? 0 : 1), 0 });
                    break;
                case 0x15:
                    bool complete = (uint)(Word(p, 3) << 16 | Word(p, 5)) == _firmwareCount && Word(p, 7) == (_firmwareSum & 0xFFFF);
                    _firmwareCount = _firmwareSum = 0;
                    Reply(new byte[] { 0x01, 0x15, (byte)(complete ? 0 : 1), 0 });
                    break;
            }
        }

        private byte[] Trial(byte[] p)
        {
            int type = p[12], prepulse = Word(p, 13), ipi = Word(p, 15), pulse = Word(p, 17);
            bool prepulseSounds = (type == 1 || type == 3) && (p[19] & 0x03) != 0;
            bool pulseSounds = (type == 2 || type == 3) && (p[26] & 0x03) != 0;
            double peak = pulseSounds ? Math.Max((p[26] & 1) != 0 ? Word(p, 27) : 0, (p[26] & 2) != 0 ? Word(p, 31) : 0) / 16.0 : 0;
            if (prepulseSounds) peak /= 2;
            int onset = _preRecording + prepulse + ipi;
            int n = onset + pulse + _captureWindow;
            var data = new byte[6 + 2 * n];
            data[0] = 0x01;
            data[1] = 0x0D;
            data[2] = p[33];
            data[3] = (byte)(n >> 8);
            data[4] = (byte)n;
            for (int i = 0; i < n; i++)
            {
                int t = i - onset;
                double startle = t < 10 || t > 40 ? 0 : t <= 20 ? peak * (t - 10) / 10 : peak * (40 - t) / 20;
                int value = 2048 + (i * 7) % 5 - 2 + (int)Math.Round(startle);
                data[5 + 2 * i] = (byte)(value >> 8);
                data[6 + 2 * i] = (byte)value;
            }
            return data;
        }

        private void Reply(byte[] packet)
        {
            byte crc = 0;
            for (int i = 0; i < packet.Length - 1; i++) crc ^= packet[i];
            packet[packet.Length - 1] = crc;
            lock (_rx) _rx.AddRange(packet);
            DataEvent?.Set();
        }
    }
}
