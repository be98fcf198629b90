/*
 * The base of the protocol's statement blocks (environment, recording, waits and steps): a card of
 * a fixed word, an action and the block's inputs. Running one returns Completion.Void; the program
 * acts on each block as the engine enters it. The patterns hold the ranges that the program's
 * verification accepts.
 */
namespace ScratchNet
{
    public abstract class ProtocolStatement : Statement
    {
        internal const string DecibelPattern = "^([6][2-9]|[7-9][0-9]|1[0-1][0-9]|120)$";
        internal const string PercentPattern = "^([0-9]|[1-9][0-9]|100)$";
        internal const string DelayPattern = "^([2-9][0-9]|[1-9][0-9]{2,3}|[1-5][0-9]{4}|60000)$";
        internal const string DurationPattern = "^([4-9]|[1-9][0-9]|[1-9][0-9]{1,2}|1000)$";

        public override string ReturnType => "";

        public override string Type => GetType().Name;

        public override BlockDescriptor BlockDescriptor => null;

        public override bool IsClosing => false;

        protected override Completion ExecuteImpl(ExecutionEnvironment enviroment)
        {
            return Completion.Void;
        }

        /// <summary>A card that reads word, action, then each item in turn.</summary>
        protected Descriptor Card(string word, string action, params ItemDescriptor[] items)
        {
            var card = new Descriptor
            {
                new TextItemDescriptor(this, word + " ", mandatory: true),
                new TextItemDescriptor(this, action + " ") { VerticalAlignment = VerticalAlignmentEnum.Center },
            };
            card.AddRange(items);
            return card;
        }

        protected TextItemDescriptor Label(string text)
        {
            return new TextItemDescriptor(this, text) { VerticalAlignment = VerticalAlignmentEnum.Center };
        }

        protected NumberInputDescriptor Milliseconds(string property)
        {
            return new NumberInputDescriptor(this, property, 20, 60000, 1, DelayPattern);
        }
    }
}
