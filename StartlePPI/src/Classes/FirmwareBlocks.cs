/*
 * The firmware image that FWUpdateClass.Read_S19 loads, cut into the packets that carry it to a
 * cubicle board, and the check of the board's answers.
 * Firmware block, command 0x14, to one cubicle: [3-6] address of the first byte, [7] byte count n
 *   (at most 64), [8 .. 7+n] the bytes, then the checksum. A block holds consecutive loaded bytes.
 * Firmware end, command 0x15: [3-6] number of bytes sent, [7-8] their sum (16 bits), checksum.
 * The board answers each with 4 bytes: [0] 0x01, [1] the command, [2] 0 accepted or else refused,
 *   [3] checksum. It refuses a block outside its flash and an end whose count or sum differs from
 *   what it received.
 */
using System.Collections.Generic;
using StartlePPI.Main;

namespace StartlePPI.Classes
{
    internal static class FirmwareBlocks
    {
        internal const byte BLOCK_CMD = 0x14, END_CMD = 0x15;
        private const int BLOCK_SIZE = 64;

        private static void PutLong(byte[] pkt, int index, uint value)
        {
            CubiclePackets.PutWord(pkt, index, (int)(value >> 16));
            CubiclePackets.PutWord(pkt, index + 2, (int)value);
        }

        /// <summary>The block packets of the loaded bytes of image, in address order, and the end packet.</summary>
        internal static List<byte[]> Packets(BOARD_MEM image, uint baseAddress, byte cubicleAddress)
        {
            var packets = new List<byte[]>();
            uint count = 0, sum = 0;
            for (int i = 0; i < image.f.Length; i++)
            {
                if (image.f[i] != 1) continue;
                int n = 0;
                while (n < BLOCK_SIZE && i + n < image.f.Length && image.f[i + n] == 1) n++;
                var pkt = new byte[9 + n];
                pkt[0] = cubicleAddress;
                pkt[1] = BLOCK_CMD;
                PutLong(pkt, 3, baseAddress + (uint)i);
                pkt[7] = (byte)n;
                for (int k = 0; k < n; k++) sum += pkt[8 + k] = image.d[i + k];
                packets.Add(pkt);
                count += (uint)n;
                i += n - 1;
            }
            var end = new byte[10];
            end[0] = cubicleAddress;
            end[1] = END_CMD;
            PutLong(end, 3, count);
            CubiclePackets.PutWord(end, 7, (int)sum);
            packets.Add(end);
            return packets;
        }

        /// <summary>Whether reply is the board's acceptance of a packet with command cmd.</summary>
        internal static bool Accepted(byte[] reply, int length, byte cmd) => length >= 4 && reply[1] == cmd && reply[2] == 0;
    }
}
