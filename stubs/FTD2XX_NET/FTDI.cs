// Stand-in for the FTDI D2XX driver wrapper (FTD2XX_NET), which is not served here. It is no
// driver: the units it finds are stand-in chambers (StandInChamber.cs), as many as the environment
// variable FTDI_STANDIN_CHAMBERS says (0 to 4, none when unset), so without it every open fails
// and the program runs without hardware.
using System;
using System.Threading;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS { FT_OK, FT_INVALID_HANDLE, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_IO_ERROR, FT_OTHER_ERROR }

        public static class FT_DATA_BITS { public const byte FT_BITS_7 = 7, FT_BITS_8 = 8; }

        public static class FT_STOP_BITS { public const byte FT_STOP_BITS_1 = 0, FT_STOP_BITS_2 = 2; }

        public static class FT_PARITY { public const byte FT_PARITY_NONE = 0, FT_PARITY_ODD = 1, FT_PARITY_EVEN = 2; }

        public static class FT_FLOW_CONTROL { public const ushort FT_FLOW_NONE = 0; }

        public static class FT_PURGE { public const byte FT_PURGE_RX = 1, FT_PURGE_TX = 2; }

        public static class FT_EVENTS { public const uint FT_EVENT_RXCHAR = 1; }

        public class FT_DEVICE_INFO_NODE
        {
            public string SerialNumber = "";
            public string Description = "";
        }

        private static readonly StandInChamber[] Chambers = new StandInChamber[4];
        private StandInChamber chamber;

        public bool IsOpen => chamber != null;

        private static uint Count =>
            (uint)Math.Max(0, Math.Min(4, int.TryParse(Environment.GetEnvironmentVariable("FTDI_STANDIN_CHAMBERS"), out int n) ? n : 0));

        public FT_STATUS GetNumberOfDevices(ref uint count)
        {
            count = Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] list)
        {
            for (int i = 0; i < Math.Min(list.Length, Count); i++)
                list[i] = new FT_DEVICE_INFO_NODE { SerialNumber = "SIM" + (i + 1), Description = "StartlePPI" };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            if (index >= Count) return FT_STATUS.FT_DEVICE_NOT_FOUND;
            lock (Chambers) chamber = Chambers[index] ?? (Chambers[index] = new StandInChamber());
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            chamber = null;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// CyclePort, ResetPort and the Set calls ignore their arguments and change nothing here;
        /// they only report FT_DEVICE_NOT_OPENED when no chamber is open, whereas the real wrapper
        /// passes them to the device.
        /// </summary>
        public FT_STATUS CyclePort() => NotOpen();

        public FT_STATUS SetBaudRate(uint rate) => NotOpen();

        public FT_STATUS SetDataCharacteristics(byte bits, byte stop, byte parity) => NotOpen();

        public FT_STATUS SetFlowControl(ushort flow, byte xon, byte xoff) => NotOpen();

        public FT_STATUS SetLatency(byte latency) => NotOpen();

        public FT_STATUS SetTimeouts(uint read, uint write) => NotOpen();

        public FT_STATUS SetEventNotification(uint mask, EventWaitHandle handle)
        {
            if (chamber != null) chamber.DataEvent = handle;
            return NotOpen();
        }

        public FT_STATUS Purge(uint mask)
        {
            if (chamber != null && (mask & FT_PURGE.FT_PURGE_RX) != 0) chamber.Purge();
            return NotOpen();
        }

        public FT_STATUS ResetPort() => NotOpen();

        /// <summary>
        /// The status is always 0 here, whereas the real wrapper reads the line status from the
        /// device.
        /// </summary>
        public FT_STATUS GetLineStatus(ref byte status)
        {
            status = 0;
            return NotOpen();
        }

        public FT_STATUS GetRxBytesAvailable(ref uint count)
        {
            count = (uint)(chamber?.Available ?? 0);
            return NotOpen();
        }

        public FT_STATUS Read(byte[] buffer, uint count, ref uint read)
        {
            read = (uint)(chamber?.Read(buffer, (int)count) ?? 0);
            return NotOpen();
        }

        public FT_STATUS Write(byte[] buffer, int count, ref uint written)
        {
            chamber?.Receive(buffer, count);
            written = chamber == null ? 0 : (uint)count;
            return NotOpen();
        }

        private FT_STATUS NotOpen() => IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
    }
}
