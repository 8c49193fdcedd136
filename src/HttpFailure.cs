/*
 * Lets other code observe failed HTTP requests through a static event that EasyHttp raises via
 * Notify; an exception thrown by a handler is logged and not passed on.
 */
using System;

namespace Base
{
    public static class HttpFailure
    {
        public delegate void RequestFailureDelegate(string url, Exception e);
        public static event RequestFailureDelegate RequestFailure;

        public static void Notify(string url, Exception e)
        {
            try
            {
                RequestFailure?.Invoke(url, e);
            }
            catch (Exception ex)
            {
                Log.WriteException("http failure", ex);
            }
        }
    }
}
