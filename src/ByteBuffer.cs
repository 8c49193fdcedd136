/*
 * Holds the bytes left in a stream, read to its end through a MemoryStream; ToArray returns a
 * clone, so callers cannot change the held array.
 */
using System;
using System.IO;

namespace Base
{
    public class ByteBuffer
    {
        public int Length { get { return _data.Length; } }

        /// <summary>
        /// Reads the stream to its end.
        /// </summary>
        public static ByteBuffer FromStream(Stream s)
        {
            var ms = new MemoryStream();
            s.CopyTo(ms);
            return new ByteBuffer { _data = ms.ToArray() };
        }

        public byte[] ToArray()
        {
            return (byte[])_data.Clone();
        }

        byte[] _data;
    }
}
