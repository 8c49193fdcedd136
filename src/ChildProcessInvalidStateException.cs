/*
 * Exception for an operation attempted on a child process in a state the operation doesn't allow;
 * the message lists the current state and every allowed one.
 */
using System;

namespace Base
{
    public class ChildProcessInvalidStateException : InvalidOperationException
    {
        internal ChildProcessInvalidStateException(ChildProcessState[] validstates, ChildProcessState processstate) : base(_BuildMessage(validstates, processstate))
        {
        }

        static private string _BuildMessage(ChildProcessState[] validstates, ChildProcessState processstate)
        {
            var ret = new System.Text.StringBuilder("ChildProcess in state " + processstate.ToString() + ". Valid states for this operation: ");
            // Each allowed state is followed by a space, so the message ends with a trailing
            // space.
            foreach (var s in validstates)
                ret.Append(s.ToString() + " ");
            return ret.ToString();
        }
    }
}
