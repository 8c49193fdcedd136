/*
 * Takes a parent and a child process id and returns a disposable handle.
 */
using System;

namespace Base
{
    public interface IProcessReaper
    {
        IDisposable ReapProcess(int parentpid, int childpid);
    }
}
