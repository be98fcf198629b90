/*
 * The packets that the program sends to the cubicle boards (MainWindow.SendMessage puts a 0x8F
 * separator in front of each, sets the address byte and the checksum), and their layout.
 *
 * Output packet, 35 bytes, command 0x0B (SendMessage frames it, writes byte 2 and the checksum):
 *   [0] address (0x05 all cubicles, n = cubicle n)   [1] 0x0B   [2] length
 *   [3] outputs: 0x01 fan, 0x02 aux, 0x04 IR light, 0x08 visible light, 0x10 white noise,
 *       0x20 tone, 0x40 recording, 0x80 stimulus
 *   [4] IR %   [5] visible %   [6-7] WN amplitude   [8-9] tone amplitude   [10-11] tone Hz
 *   [12] stimulus type   [13-14] prepulse ms   [15-16] IPI ms   [17-18] pulse ms
 *   [19] prepulse outputs: 0x01 sound, 0x02 WN, 0x04 light, 0x08 air puff, 0x10 out1
 *   [20-21] prepulse sound amplitude   [22-23] prepulse sound Hz   [24-25] prepulse WN amplitude
 *   [26] pulse outputs (as [19])   [27-28] pulse sound amplitude   [29-30] pulse sound Hz
 *   [31-32] pulse WN amplitude   [33] progressive number (low byte)   [34] checksum
 * Settings packet, 12 bytes, command 0x0C: [3-4] capture window ms, [5-6] pre-recording ms,
 *   [7] peak-to-peak ms, [8-9] detection timeout ms, [10] 1 when gain/offset control is on.
 * Board setup: request 5 bytes, command 0x11, to one cubicle; the 10-byte reply and the write
 *   (command 0x12) hold IR %, device id, speaker ramp, platform type, unified speaker, amplifier
 *   gain in [3-8].
 * Trial data, the boards' reply to a recorded stimulus: see TrialData.cs.
 * Words go high byte first.
 */
using StartlePPI.ViewModel;

namespace StartlePPI.Classes
{
    internal static class CubiclePackets
    {
        internal static void PutWord(byte[] pkt, int index, int value)
        {
            pkt[index] = (byte)(value >> 8);
            pkt[index + 1] = (byte)value;
        }

        internal static byte Flags(params bool[] bits)
        {
            int value = 0;
            for (int i = 0; i < bits.Length; i++) if (bits[i]) value |= 1 << i;
            return (byte)value;
        }

        /// <summary>An output packet (command 0x0B) with its address, output flags and light levels set.</summary>
        internal static byte[] NewOutputPacket(byte address, byte outputs, int irPct, int visPct)
        {
            var pkt = new byte[35];
            pkt[0] = address;
            pkt[1] = 0x0B;
            pkt[3] = outputs;
            pkt[4] = (byte)irPct;
            pkt[5] = (byte)visPct;
            return pkt;
        }

        /// <summary>Writes the stimulus s into bytes 12–33 of an output packet.</summary>
        internal static void PutStimulus(byte[] pkt, StartleStimuli s)
        {
            pkt[12] = (byte)s.StimulusType;
            PutWord(pkt, 13, s.PrePulseDuration);
            PutWord(pkt, 15, s.IPIduration);
            PutWord(pkt, 17, s.PulseDuration);
            pkt[19] = Flags(s.PrePulseSoundActive, s.PrePulseWNoiseActive, s.PrePulseLightActive, s.PrePulseAirPuffActive, s.PrePulseOut1Active);
            PutWord(pkt, 20, s.PrePulseSoundAmplitude);
            PutWord(pkt, 22, s.PrePulseSoundFrequency);
            PutWord(pkt, 24, s.PrePulseWNoiseAmplitude);
            pkt[26] = Flags(s.PulseSoundActive, s.PulseWNoiseActive, s.PulseLightActive, s.PulseAirPuffActive, s.PulseOut1Active);
            PutWord(pkt, 27, s.PulseSoundAmplitude);
            PutWord(pkt, 29, s.PulseSoundFrequency);
            PutWord(pkt, 31, s.PulseWNoiseAmplitude);
            pkt[33] = (byte)s.Progressive;
        }
    }
}
