/*
 * The two blocks that hold other blocks. Repeat runs its body as many times as its count, a
 * Literal that the engine enters first; a verify pass walks the body once and the program
 * multiplies its time by the count. Randomize runs its body once: its randomized stimuli only
 * queue their presentations, which the program delivers in random order, with a random pause
 * between DelayMinimum and DelayMaximum, when the block is left.
 */
namespace ScratchNet
{
    using System;
    using System.Globalization;

    public class Repeat : ProtocolStatement, IBodyStatement
    {
        public Literal Count { get; set; } = new Literal { Raw = "2" };

        public BlockStatement Body { get; set; } = new BlockStatement();

        public override Descriptor Descriptor => Card("REPEAT", "", new NumberInputDescriptor(Count, nameof(Literal.Raw), 2, 100, 1, "^([2-9]|[1-9][0-9]|100)$"), Label(" times"));

        protected override Completion ExecuteImpl(ExecutionEnvironment enviroment)
        {
            Completion count = Count.Execute(enviroment);
            int times = enviroment.IsVerifyOnly ? 1 : Convert.ToInt32(count.ReturnValue, CultureInfo.InvariantCulture);
            for (int i = 0; i < times; i++)
            {
                if (enviroment.IsCompleted)
                {
                    return Completion.Stopped;
                }

                Completion result = Body.Execute(enviroment);
                if (result.IsException)
                {
                    return result;
                }
            }

            return Completion.Void;
        }
    }

    public class Randomize : ProtocolStatement, IBodyStatement
    {
        public string DelayMinimum { get; set; } = "10000";

        public string DelayMaximum { get; set; } = "20000";

        public BlockStatement Body { get; set; } = new BlockStatement();

        public override Descriptor Descriptor => Card("RANDOMIZE", "pause from", Milliseconds(nameof(DelayMinimum)), Label(" to "), Milliseconds(nameof(DelayMaximum)), Label(" ms"));

        protected override Completion ExecuteImpl(ExecutionEnvironment enviroment)
        {
            return Body.Execute(enviroment);
        }
    }
}
