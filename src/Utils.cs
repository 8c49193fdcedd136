/*
 * Percent-encodes a string with Uri.EscapeDataString, so "a b&c" becomes a%20b%26c.
 */
using System;

namespace Base
{
    public static class Utils
    {
        public static String UrlEncode(String s)
        {
            return Uri.EscapeDataString(s);
        }
    }
}
