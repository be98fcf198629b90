/*
 * Runs a script: each node announces itself on entry and exit, so a verify pass or a session can
 * check or act on each block, and the whole run ends in ExecutionCompleted, or in
 * ExecutionAborted when a block fails or Stop is called.
 */
namespace ScratchNet
{
    using System;
    using System.Threading.Tasks;

    public class Completion
    {
        public static readonly Completion Void = new Completion(null);

        internal static readonly Completion Stopped = new Completion("Stopped", true);

        public Completion(object returnValue, bool isException = false)
        {
            ReturnValue = returnValue;
            IsException = isException;
        }

        public object ReturnValue { get; }

        /// <summary>The node that was running when the script failed.</summary>
        public Node Location { get; set; }

        public bool IsException { get; }
    }

    public class ExecutionEnterEventArgs : EventArgs
    {
        public Node Location { get; set; }

        /// <summary>Text that the run log shows for the node; empty when there is none.</summary>
        public string Message { get; set; } = string.Empty;
    }

    public class ExecutionLeaveEventArgs : EventArgs
    {
        public Node Location { get; set; }

        public Completion Value { get; set; }
    }

    public class ExecutionEnvironment
    {
        public event Action<object, ExecutionEnterEventArgs> EnterNode;

        public event Action<object, ExecutionLeaveEventArgs> LeaveNode;

        public event EventHandler<Completion> ExecutionCompleted;

        public event EventHandler<Completion> ExecutionAborted;

        /// <summary>
        /// Set for a verify pass, which walks the blocks without driving the chambers.
        /// </summary>
        public bool IsVerifyOnly { get; set; }

        public bool IsCompleted { get; private set; }

        public Task ExecuteAsync(Script script)
        {
            return Task.Run(() => Execute(script));
        }

        /// <summary>
        /// Runs the script to its end on the calling thread and returns the last result.
        /// </summary>
        public Completion Execute(Script script)
        {
            IsCompleted = false;
            Completion result = Completion.Void;
            try
            {
                foreach (Statement statement in script.Body)
                {
                    result = statement.Execute(this);
                    if (result.IsException || IsCompleted)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                result = new Completion(ex.Message, true) { Location = _current };
            }

            bool stopped = IsCompleted;
            IsCompleted = true;
            if (result.IsException || stopped)
            {
                ExecutionAborted?.Invoke(this, result.IsException ? result : Completion.Stopped);
            }
            else
            {
                ExecutionCompleted?.Invoke(this, result);
            }

            return result;
        }

        public void Stop()
        {
            IsCompleted = true;
        }

        private Node _current;

        internal Completion Run(Node node, Func<Completion> body)
        {
            _current = node;
            EnterNode?.Invoke(this, new ExecutionEnterEventArgs { Location = node });
            Completion result = body() ?? Completion.Void;
            LeaveNode?.Invoke(this, new ExecutionLeaveEventArgs { Location = node, Value = result });
            return result;
        }
    }
}
