/*
 * Defines the "TONE Stop" script block, a card with only the fixed "TONE" word and a "Stop" label
 * and no input. When run it returns Completion.Void unless an Expression has been assigned, and in
 * that case it returns whatever that expression's execution yields.
 */
namespace ScratchNet
{
    public class ToneStop : Statement
    {
        public Expression Expression { get; set; }

        public override string ReturnType
        {
            get
            {
                return "";
            }
        }

        protected override Completion ExecuteImpl(ExecutionEnvironment enviroment)
        {
            // A null Expression is the normal case for this card, since its descriptor offers no
            // slot to fill it.
            if (this.Expression == null)
            {
                return Completion.Void;
            }

            return this.Expression.Execute(enviroment);
        }

        public override Descriptor Descriptor
        {
            get
            {
                return new Descriptor
                {
                    new TextItemDescriptor(this, "TONE ", mandatory: true),
                    new TextItemDescriptor(this, "Stop ") { VerticalAlignment = VerticalAlignmentEnum.Top },
                };
            }
        }

        public override string Type
        {
            get
            {
                return "WhiteNoiseStop";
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
    }
}
