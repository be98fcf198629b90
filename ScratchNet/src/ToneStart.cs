/*
 * Defines the "TONE Start" script block, which holds an amplitude and a frequency as strings
 * edited through two number inputs. The card shows the fixed "TONE" word, then the amplitude box
 * in dB and the frequency box in Hz. Running the block returns Completion.Void without touching
 * the environment.
 */
namespace ScratchNet
{
    using System;

    public class ToneStart : Statement
    {
        /// <summary>
        /// The default "62" is the lowest value the amplitude pattern accepts.
        /// </summary>
        public string Amplitude { get; set; } = "62";

        /// <summary>
        /// The default "2000" passes the frequency pattern, which only accepts multiples of 100 up
        /// to 18000.
        /// </summary>
        public string ToneFrequency { get; set; } = "2000";

        public override string ReturnType
        {
            get
            {
                return "any";
            }
        }

        public override Descriptor Descriptor
        {
            get
            {
                // A new Descriptor and new input descriptors are built on every get, so no
                // instance is shared between reads.
                return new Descriptor
                {
                    new TextItemDescriptor(this, "TONE ", mandatory: true),
                    new TextItemDescriptor(this, "Start ") { VerticalAlignment = VerticalAlignmentEnum.Center },
                    new NumberInputDescriptor(this, nameof(Amplitude), 62, 120, 1, "^([6][2-9]|[7-9][0-9]|1[0-1][0-9]|120)$"),
                    new TextItemDescriptor(this, " dB   Frequency: ") { VerticalAlignment = VerticalAlignmentEnum.Center },
                    new NumberInputDescriptor(this, nameof(ToneFrequency), 100, 18000, 100, "^([0-9]{1,2}|1[0-7][0-9]|180)00$"),
                    new TextItemDescriptor(this, " Hz") { VerticalAlignment = VerticalAlignmentEnum.Center },
                };
            }
        }

        public override string Type
        {
            get
            {
                return "any";
            }
        }

        public override BlockDescriptor BlockDescriptor
        {
            get
            {
                return null;
            }
        }

        public override bool IsClosing
        {
            get
            {
                return false;
            }
        }

        protected override Completion ExecuteImpl(ExecutionEnvironment enviroment)
        {
            return Completion.Void;
        }
    }
}
