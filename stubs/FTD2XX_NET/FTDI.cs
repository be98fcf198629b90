// Stand-in for the FTDI D2XX driver wrapper (FTD2XX_NET), which is not served here. It is no
// driver: it finds no chamber, so every open fails and the program runs without hardware.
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

        public bool IsOpen { get; private set; }

        public FT_STATUS GetNumberOfDevices(ref uint count)
        {
            count = 0;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] list) => FT_STATUS.FT_OK;

        public FT_STATUS OpenByIndex(uint index) => FT_STATUS.FT_DEVICE_NOT_FOUND;

        public FT_STATUS Close()
        {
            IsOpen = false;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS CyclePort() => NotOpen();

        public FT_STATUS SetBaudRate(uint rate) => NotOpen();

        public FT_STATUS SetDataCharacteristics(byte bits, byte stop, byte parity) => NotOpen();

        public FT_STATUS SetFlowControl(ushort flow, byte xon, byte xoff) => NotOpen();

        public FT_STATUS SetLatency(byte latency) => NotOpen();

        public FT_STATUS SetTimeouts(uint read, uint write) => NotOpen();

        public FT_STATUS SetEventNotification(uint mask, EventWaitHandle handle) => NotOpen();

        public FT_STATUS Purge(uint mask) => NotOpen();

        public FT_STATUS ResetPort() => NotOpen();

        public FT_STATUS GetLineStatus(ref byte status)
        {
            status = 0;
            return NotOpen();
        }

        public FT_STATUS GetRxBytesAvailable(ref uint count)
        {
            count = 0;
            return NotOpen();
        }

        public FT_STATUS Read(byte[] buffer, uint count, ref uint read)
        {
            read = 0;
            return NotOpen();
        }

        public FT_STATUS Write(byte[] buffer, int count, ref uint written)
        {
            written = 0;
            return NotOpen();
        }

        private FT_STATUS NotOpen() => IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
    }
}
