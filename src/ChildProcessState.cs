/*
 * Three child-process states, shown by name in an invalid-state exception message.
 */
namespace Base
{
    public enum ChildProcessState
    {
        NotStarted,
        Running,
        Exited,
    }
}
