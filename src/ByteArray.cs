/*
 * Fills a caller's byte array completely from a stream, looping because Stream.Read may return
 * fewer bytes than asked, and throws EndOfStreamException if the stream ends first.
 */
using System;

using System.IO;

public static class ByteArray
{
    public static void ReadFromStream(Stream stream, byte[] data)
    {
        int index = 0;
        int bytesLeft = data.Length;
        int count;

        while (bytesLeft > 0)
        {
            count = stream.Read(data, index, bytesLeft);
            if (count <= 0)
                throw new EndOfStreamException(String.Format("End of stream reached with {0} bytes left to read", bytesLeft));

            bytesLeft -= count;
            index += count;
        }

    }
}
