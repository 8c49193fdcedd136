/*
 * Implements IProcessReaper by doing nothing: each call returns a new object whose Dispose is
 * empty.
 */
using System;

namespace Base
{
    public class NullProcessReaper : IProcessReaper
    {
        class _Disposable : IDisposable
        {
            public void Dispose() { }
        };
        public IDisposable ReapProcess(int parentpid, int childpid)
        {
            return new _Disposable();
        }
    }
}
