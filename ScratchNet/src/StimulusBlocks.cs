/*
 * The stimulus blocks of a protocol: PULSE ALONE, PREPULSE ALONE, PREPULSE-PULSE and NO STIMULUS.
 * They are expressions, held in a list of blocks by an ExpressionStatement, so the program sees
 * and highlights the stimulus itself. A randomized stimulus sits in a Randomize block and is
 * presented Quantity times in random order; any other is presented once where it stands. The
 * cards are the Prepulse, IPI and Pulse sections of StimulusSections: the pulse section's inputs
 * have no prefix, the prepulse section of PREPULSE-PULSE has "PP".
 */
namespace ScratchNet
{
    public abstract class StimulusExpression : Expression
    {
        public bool IsRandomized { get; set; }

        public string Quantity { get; set; } = "1";

        public string Duration { get; set; } = "40";

        protected override Completion ExecuteImpl(ExecutionEnvironment enviroment)
        {
            return Completion.Void;
        }

        /// <summary>The stimulus name, its randomized toggle and quantity, then the sections.</summary>
        protected Descriptor Card(string name, params ItemDescriptor[] sections)
        {
            var randomized = new BooleanInputDescriptor(this, nameof(IsRandomized));
            var card = new Descriptor
            {
                new TextItemDescriptor(this, name + " ", mandatory: true),
                new TextItemDescriptor(this, "Randomized: ") { VerticalAlignment = VerticalAlignmentEnum.Center },
                randomized,
                new TextItemDescriptor(this, " Quantity: ") { VerticalAlignment = VerticalAlignmentEnum.Center, EnabledBy = randomized },
                new NumberInputDescriptor(this, nameof(Quantity), 1, 100, 1, "^([1-9]|[1-9][0-9]|100)$") { EnabledBy = randomized },
            };
            card.AddRange(sections);
            return card;
        }
    }

    /// <summary>A stimulus with one section of stimuli (duration, light, air puff, out 1, white noise and sound).</summary>
    public abstract class SectionStimulusExpression : StimulusExpression
    {
        public bool Light { get; set; }

        public bool AirPuff { get; set; }

        public bool Out1 { get; set; }

        public bool WhiteNoise { get; set; } = true;

        public string WNAmplitude { get; set; } = "120";

        public bool Sound { get; set; }

        public string SoundAmplitude { get; set; } = "100";

        public string SoundFrequency { get; set; } = "3000";
    }

    public class PulseAlone : SectionStimulusExpression
    {
        public override Descriptor Descriptor => Card("PULSE ALONE", StimulusSections.Stimulus(this, "Pulse", StimulusSections.ColorPulse, "", nameof(Duration), wnAllowZero: false));
    }

    public class PrePulseAlone : SectionStimulusExpression
    {
        public PrePulseAlone()
        {
            Duration = "20";
            WNAmplitude = "75";
            SoundAmplitude = "75";
        }

        public override Descriptor Descriptor => Card("PREPULSE ALONE", StimulusSections.Stimulus(this, "Prepulse", StimulusSections.ColorPrepulse, "", nameof(Duration), wnAllowZero: true));
    }

    public class PrepulsePulse : SectionStimulusExpression
    {
        public string PPDuration { get; set; } = "20";

        public bool PPLight { get; set; }

        public bool PPAirPuff { get; set; }

        public bool PPOut1 { get; set; }

        public bool PPWhiteNoise { get; set; } = true;

        public string PPWNAmplitude { get; set; } = "75";

        public bool PPSound { get; set; }

        public string PPSoundAmplitude { get; set; } = "75";

        public string PPSoundFrequency { get; set; } = "3000";

        public string IntervalMin { get; set; } = "100";

        public string IntervalMax { get; set; } = "100";

        public override Descriptor Descriptor
        {
            get
            {
                var prepulse = StimulusSections.Stimulus(this, "Prepulse", StimulusSections.ColorPrepulse, "PP", nameof(PPDuration), wnAllowZero: true);
                var ipi = StimulusSections.Ipi(this);
                var pulse = StimulusSections.Stimulus(this, "Pulse", StimulusSections.ColorPulse, "", nameof(Duration), wnAllowZero: false);
                var timeline = new PpiTimelineDescriptor(
                    this,
                    StimulusSections.Find(prepulse, nameof(PPDuration)),
                    StimulusSections.Find(ipi, nameof(IntervalMin)),
                    StimulusSections.Find(ipi, nameof(IntervalMax)),
                    StimulusSections.Find(pulse, nameof(Duration)));
                return Card("PREPULSE-PULSE", prepulse, ipi, pulse, timeline);
            }
        }
    }

    public class NoStimulus : StimulusExpression
    {
        public NoStimulus()
        {
            Duration = "300";
        }

        public override Descriptor Descriptor => Card(
            "NO STIMULUS",
            new TextItemDescriptor(this, "Duration: ") { VerticalAlignment = VerticalAlignmentEnum.Center },
            new NumberInputDescriptor(this, nameof(Duration), 4, 1000, 1, ProtocolStatement.DurationPattern),
            new TextItemDescriptor(this, " ms") { VerticalAlignment = VerticalAlignmentEnum.Center });
    }
}
