/*
 * Drives a chamber opened through FTD2XX_NET with the framing the application uses, then checks
 * the replies with the parsing, scoring and firmware helpers. Each test sets FTDI_STANDIN_CHAMBERS
 * and opens unit 0. Packets go out through Send, which fills in the start byte, the length and an
 * XOR checksum. Receive reads whatever bytes are already waiting. The first test runs two trials
 * end to end into a temporary SQLite Results table. The second checks that a missing device, a
 * short reply and altered replies are refused, and the third splits a firmware image into blocks
 * that the board accepts or refuses.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using FTD2XX_NET;
using StartlePPI.Classes;
using StartlePPI.Main;
using StartlePPI.ViewModel;
using Xunit;

namespace StartlePPI.Tests
{
    public class ChamberTests
    {
        /// <summary>
        /// These values are written into the settings packet and reused for TrialData.PulseOnset
        /// and Compute, so scoring uses the same windows the chamber was given; StartleData is
        /// expected to hold Timeout, 150, fields.
        /// </summary>
        private const int PreRecording = 100, Capture = 200, Timeout = 150;

        // What MainWindow.SendMessage puts on the wire: a 0x8F separator, the packet, its checksum last.
        private static void Send(FTDI unit, byte[] pkt)
        {
            // Bytes 0, 2 and the last are overwritten here, and the checksum is taken after the
            // length is set. Example: for a 12-byte packet, byte 2 becomes 12 and byte 11 becomes
            // the XOR of bytes 0 to 10.
            pkt[0] = 0x01;
            pkt[2] = (byte)pkt.Length;
            pkt[pkt.Length - 1] = (byte)pkt.Take(pkt.Length - 1).Aggregate(0, (a, b) => a ^ b);
            uint written = 0;
            // The separator is counted in neither the length byte nor the checksum, so pkt.Length
            // + 1 bytes go out.
            unit.Write(new byte[] { 0x8F }.Concat(pkt).ToArray(), pkt.Length + 1, ref written);
        }

        /// <summary>
        /// Reads only what is already waiting and does not wait for more; the 16384-byte buffer is
        /// larger than the data, so callers must pass read on, not buffer.Length.
        /// </summary>
        private static byte[] Receive(FTDI unit, out uint read)
        {
            uint available = 0;
            read = 0;
            unit.GetRxBytesAvailable(ref available);
            var buffer = new byte[16384];
            unit.Read(buffer, available, ref read);
            return buffer;
        }

        private static FTDI OpenChamber(string count)
        {
            Environment.SetEnvironmentVariable("FTDI_STANDIN_CHAMBERS", count);
            var unit = new FTDI();
            // For "0" the open must fail with FT_DEVICE_NOT_FOUND, and for any other count it must
            // succeed, so one assertion covers both outcomes.
            Assert.Equal(count == "0" ? FTDI.FT_STATUS.FT_DEVICE_NOT_FOUND : FTDI.FT_STATUS.FT_OK, unit.OpenByIndex(0));
            return unit;
        }

        [Fact]
        public void TwoTrialSessionStoresTheStartleOfEachTrial()
        {
            var unit = OpenChamber("1");
            var settings = new byte[12];
            // Byte 1 carries the command and words go at offsets 3, 5 and 8; Send fills bytes 0, 2
            // and 11.
            settings[1] = 0x0C;
            CubiclePackets.PutWord(settings, 3, Capture);
            CubiclePackets.PutWord(settings, 5, PreRecording);
            CubiclePackets.PutWord(settings, 8, Timeout);
            Send(unit, settings);

            var pulse = new StartleStimuli { StimulusType = 2, Progressive = 1, PulseDuration = 40, PulseWNoiseActive = true, PulseWNoiseAmplitude = 1600 };
            // Copies the pulse settings, then sets a different type and Progressive number so the
            // two trials can be told apart in their replies.
            var prepulsePulse = new StartleStimuli(pulse) { StimulusType = 3, Progressive = 2, PrePulseDuration = 20, IPIduration = 80, PrePulseWNoiseActive = true, PrePulseWNoiseAmplitude = 300 };
            // A fresh database file on each run keeps rows from earlier runs out of the ORDER BY
            // Number query.
            using (var con = new SQLiteConnection("Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db")))
            {
                con.Open();
                new SQLiteCommand("CREATE TABLE Results " + new ExperimentDb().CreateTableFields(), con).ExecuteNonQuery();
                foreach (var s in new[] { pulse, prepulsePulse })
                {
                    // Command 0x05 carries one stimulus: the packet is created, PutStimulus fills
                    // it and Send frames it.
                    var pkt = CubiclePackets.NewOutputPacket(0x05, CubiclePackets.Flags(false, false, false, false, false, false, true, true), 0, 0);
                    CubiclePackets.PutStimulus(pkt, s);
                    Send(unit, pkt);
                    var reply = Receive(unit, out uint read);
                    // The packet of another stimulus (a stale one) is not taken as this trial's.
                    Assert.Null(TrialData.ParseFor(new StartleStimuli(s) { Progressive = s.Progressive + 1 }, reply, (int)read));
                    var samples = TrialData.ParseFor(s, reply, (int)read);
                    var row = TrialData.FromStimulus(s);
                    row.Cubicle = 1;
                    row.ExperimentName = "PPI_20261225_120000";
                    // Compute scores the samples into the row using the same PreRecording and
                    // Timeout windows sent to the chamber, and Insert then stores it.
                    TrialData.Compute(row, samples, PreRecording, TrialData.PulseOnset(s, PreRecording), Timeout);
                    TrialData.Insert(con, row);
                }
                // Called once, after both inserts. The expected results fit a percent taken
                // against the pulse-alone amplitude: 100 for the pulse-alone row, and about 50 for
                // the prepulse-pulse row, whose amplitude is about half.
                TrialData.UpdateStartlePercent(con, "PPI_20261225_120000");

                var rows = new SQLiteCommand("SELECT Number, Stimulus, Detection, Amplitude, Latency, StartlePercent, StartleData FROM Results ORDER BY Number", con).ExecuteReader();
                Assert.True(rows.Read());
                Assert.Equal("PULSE ALONE", rows.GetString(1));
                Assert.True(rows.GetBoolean(2));
                Assert.InRange(rows.GetDouble(3), 97, 103);
                // Latency must be exactly 20, unlike the amplitude checks, which allow ±3.
                Assert.Equal(20, rows.GetDouble(4));
                Assert.Equal(100, rows.GetDouble(5));
                // StartleData is a ';'-separated list with one field per Timeout sample.
                Assert.Equal(Timeout, rows.GetString(6).Split(';').Length);
                Assert.True(rows.Read());
                Assert.Equal("PREPULSE-PULSE", rows.GetString(1));
                Assert.InRange(rows.GetDouble(3), 47, 53);
                Assert.InRange(rows.GetDouble(5), 45, 55);
                Assert.False(rows.Read());
            }
        }

        [Fact]
        public void NoChamberFoundAndABadReplyAreRefused()
        {
            // With the count "0", OpenChamber itself asserts FT_DEVICE_NOT_FOUND.
            OpenChamber("0");

            var unit = OpenChamber("1");
            var pkt = CubiclePackets.NewOutputPacket(0x05, 0x80, 0, 0);
            CubiclePackets.PutStimulus(pkt, new StartleStimuli { StimulusType = 4, Progressive = 3 });
            Send(unit, pkt);
            var reply = Receive(unit, out uint read);
            // Passing one byte fewer than arrived gives null rather than an exception.
            Assert.Null(TrialData.Parse(reply, (int)read - 1, out _));
            // Flips one bit of a byte inside the reply, which Parse must reject with
            // InvalidDataException.
            reply[10] ^= 0x40;
            Assert.Throws<InvalidDataException>(() => TrialData.Parse(reply, (int)read, out _));
            // Byte 1, where sent packets carry their command, is overwritten while byte 10 is
            // still flipped, and Parse must refuse this too.
            reply[1] = 0x0A;
            Assert.Throws<InvalidDataException>(() => TrialData.Parse(reply, (int)read, out _));
        }

        [Fact]
        public void FirmwareIsSentInBlocksThatTheBoardChecks()
        {
            var unit = OpenChamber("1");
            var image = new BOARD_MEM();
            // Puts 100 bytes with data i*3 from 0x100 and one lone byte at 0x400, each flagged
            // with 1 in f, so the image has two separate runs.
            for (int i = 0; i < 100; i++)
            {
                image.d[0x100 + i] = (byte)(i * 3);
                image.f[0x100 + i] = 1;
            }
            image.d[0x400] = 0xAA;
            image.f[0x400] = 1;
            // Sends one block and checks the board's reply against that block's command byte,
            // pkt[1].
            bool Sent(byte[] pkt)
            {
                Send(unit, pkt);
                return FirmwareBlocks.Accepted(Receive(unit, out uint read), (int)read, pkt[1]);
            }

            var packets = FirmwareBlocks.Packets(image, 0x08000000, 1);
            // Byte 7 is the block length: the 100-byte run splits into 64 and 36, and the lone
            // byte at 0x400 gets a block of its own.
            Assert.Equal(new[] { 64, 36, 1 }, packets.Take(3).Select(p => (int)p[7]));
            // Bytes 3 to 6 hold the big-endian address: the base 0x08000000 plus the offset 0x400.
            Assert.Equal(0x08000400, packets[2][3] << 24 | packets[2][4] << 16 | packets[2][5] << 8 | packets[2][6]);
            // Assert.All sends every block in list order, and each must be accepted.
            Assert.All(packets, p => Assert.True(Sent(p)));

            // A block outside the flash is refused, and the end then counts more bytes than came.
            var outside = FirmwareBlocks.Packets(image, 0, 1);
            Assert.False(Sent(outside[0]));
            Assert.False(Sent(outside.Last()));
        }
    }
}
