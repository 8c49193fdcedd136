/*
 * Checks that NullProcessReaper returns a handle that can be disposed, and the exact message of
 * ChildProcessInvalidStateException.
 */
using Xunit;

namespace Base.Tests
{
    public class ProcessTests
    {
        [Fact]
        public void NullReaperHandleDisposesQuietly()
        {
            IProcessReaper reaper = new NullProcessReaper();
            var handle = reaper.ReapProcess(1, 2);
            Assert.NotNull(handle);
            handle.Dispose();
        }

        [Fact]
        public void InvalidStateMessageNamesCurrentAndValidStates()
        {
            var ex = new ChildProcessInvalidStateException(new[] { ChildProcessState.NotStarted, ChildProcessState.Running }, ChildProcessState.Exited);
            // Each valid state is followed by a space, so the expected message ends with one.
            Assert.Equal("ChildProcess in state Exited. Valid states for this operation: NotStarted Running ", ex.Message);
        }
    }
}
