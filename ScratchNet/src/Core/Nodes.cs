/*
 * The nodes of a script: statements (the blocks on the card), expressions, the block that holds a
 * list of statements, a named function such as the protocol's START block, and the script itself.
 * Running a node tells the environment when it enters and leaves it, so the program can act on
 * each block as it comes.
 */
namespace ScratchNet
{
    using System.Collections.Generic;

    public abstract class Node
    {
    }

    public interface IClass
    {
        string Name { get; }
    }

    public abstract class Statement : Node
    {
        public abstract string ReturnType { get; }

        public abstract Descriptor Descriptor { get; }

        public abstract string Type { get; }

        public abstract BlockDescriptor BlockDescriptor { get; }

        public abstract bool IsClosing { get; }

        public virtual Completion Execute(ExecutionEnvironment environment)
        {
            return environment.Run(this, () => ExecuteImpl(environment));
        }

        protected abstract Completion ExecuteImpl(ExecutionEnvironment enviroment);
    }

    /// <summary>
    /// A statement whose body is a list of blocks: the START function, Repeat and Randomize.
    /// </summary>
    public interface IBodyStatement
    {
        BlockStatement Body { get; }
    }

    /// <summary>
    /// Holds an expression block (a stimulus) in a list of statements. It is not announced itself:
    /// running it runs its expression, so the program sees only the stimulus.
    /// </summary>
    public class ExpressionStatement : Statement
    {
        public Expression Expression { get; set; }

        public override string ReturnType => "";

        public override Descriptor Descriptor => Expression?.Descriptor ?? new Descriptor();

        public override string Type => "ExpressionStatement";

        public override BlockDescriptor BlockDescriptor => null;

        public override bool IsClosing => false;

        public override Completion Execute(ExecutionEnvironment environment)
        {
            return Expression == null ? Completion.Void : Expression.Execute(environment);
        }

        protected override Completion ExecuteImpl(ExecutionEnvironment enviroment)
        {
            return Completion.Void;
        }
    }

    public abstract class Expression : Node
    {
        /// <summary>The card of the block; a plain value has none.</summary>
        public virtual Descriptor Descriptor => new Descriptor();

        public Completion Execute(ExecutionEnvironment environment)
        {
            return environment.Run(this, () => ExecuteImpl(environment));
        }

        protected abstract Completion ExecuteImpl(ExecutionEnvironment enviroment);
    }

    /// <summary>
    /// A number or text typed into a slot; it yields its raw text.
    /// </summary>
    public class Literal : Expression
    {
        public string Raw { get; set; } = "";

        protected override Completion ExecuteImpl(ExecutionEnvironment enviroment)
        {
            return new Completion(Raw);
        }
    }

    public class BlockStatement : Statement
    {
        public List<Statement> Body { get; set; } = new List<Statement>();

        public override string ReturnType => "";

        public override Descriptor Descriptor => new Descriptor();

        public override string Type => "BlockStatement";

        public override BlockDescriptor BlockDescriptor => null;

        public override bool IsClosing => false;

        /// <summary>
        /// Runs the statements in order; a stop or a failed statement ends the block with that
        /// result.
        /// </summary>
        protected override Completion ExecuteImpl(ExecutionEnvironment enviroment)
        {
            Completion last = Completion.Void;
            foreach (Statement statement in Body)
            {
                if (enviroment.IsCompleted)
                {
                    return Completion.Stopped;
                }

                last = statement.Execute(enviroment);
                if (last.IsException)
                {
                    return last;
                }
            }

            return last;
        }
    }

    /// <summary>
    /// The START block: the verifiers accept the function named "main" as the protocol's start.
    /// </summary>
    public class FunctionDeclaration : Statement, IClass, IBodyStatement
    {
        public string Name { get; set; } = "main";

        public BlockStatement Body { get; set; } = new BlockStatement();

        public override string ReturnType => "";

        public override Descriptor Descriptor => new Descriptor { new TextItemDescriptor(this, "START ", mandatory: true) };

        public override string Type => "FunctionDeclaration";

        public override BlockDescriptor BlockDescriptor => new BlockDescriptor();

        public override bool IsClosing => false;

        protected override Completion ExecuteImpl(ExecutionEnvironment enviroment)
        {
            return Body.Execute(enviroment);
        }
    }

    /// <summary>
    /// A protocol: the top-level blocks in the order they run.
    /// </summary>
    public class Script : Node
    {
        public List<Statement> Body { get; set; } = new List<Statement>();
    }
}
