/*
 * The environment blocks of a protocol: background white noise, fan, auxiliary output and the
 * visible and IR lights, each switched on by its Start block and off by its Stop block.
 */
namespace ScratchNet
{
    /// <summary>
    /// Declares the Start and Stop blocks for background white noise, the fan, the auxiliary output
    /// and the visible and IR lights. Each card comes from Card with its device word and action.
    /// White noise and both lights also carry a number input bound to a text property of the block,
    /// followed by a unit label.
    /// </summary>
    public class WhiteNoiseStart : ProtocolStatement
    {
        /// <summary>
        /// Kept as text, like the light intensities; the input checks typed text against
        /// DecibelPattern, and its 62 to 120 range and step of 1 appear in the refusal message.
        /// </summary>
        public string Amplitude { get; set; } = "70";

        public override Descriptor Descriptor => Card("WHITE NOISE", "Start", new NumberInputDescriptor(this, nameof(Amplitude), 62, 120, 1, DecibelPattern), Label(" dB"));
    }

    public class WhiteNoiseStop : ProtocolStatement
    {
        public override Descriptor Descriptor => Card("WHITE NOISE", "Stop");
    }

    public class FanStart : ProtocolStatement
    {
        public override Descriptor Descriptor => Card("FAN", "Start");
    }

    public class FanStop : ProtocolStatement
    {
        public override Descriptor Descriptor => Card("FAN", "Stop");
    }

    public class AuxStart : ProtocolStatement
    {
        public override Descriptor Descriptor => Card("AUX", "Start");
    }

    public class AuxStop : ProtocolStatement
    {
        public override Descriptor Descriptor => Card("AUX", "Stop");
    }

    public class VisibleLightStart : ProtocolStatement
    {
        /// <summary>
        /// Defaults to "100"; typed text must match PercentPattern, and 0 to 100 appears in the
        /// refusal message.
        /// </summary>
        public string Intensity { get; set; } = "100";

        public override Descriptor Descriptor => Card("VISIBLE LIGHT", "Start", new NumberInputDescriptor(this, nameof(Intensity), 0, 100, 1, PercentPattern), Label(" %"));
    }

    public class VisibleLightStop : ProtocolStatement
    {
        public override Descriptor Descriptor => Card("VISIBLE LIGHT", "Stop");
    }

    public class IRLightStart : ProtocolStatement
    {
        public string Intensity { get; set; } = "100";

        public override Descriptor Descriptor => Card("IR LIGHT", "Start", new NumberInputDescriptor(this, nameof(Intensity), 0, 100, 1, PercentPattern), Label(" %"));
    }

    public class IRLightStop : ProtocolStatement
    {
        public override Descriptor Descriptor => Card("IR LIGHT", "Stop");
    }
}
