/*
 * Turns fixed-width byte fields into strings and pads each result with spaces up to the field's
 * character count, so short decodes keep their width. ReadOrderSlices and ReadVehicleSlices decode
 * a record piece by piece from a table of widths given in characters and join the pieces. Decoding
 * each slice separately keeps every piece at its own width.
 */
using System;
using System.Text;

namespace Jalvorio.Net.ProtocolEngine;

public static class ByteToString
{
    public static string GetString(Encoding encoding, byte[] bytes, int index, int count)
    {
        var returnValue = encoding.GetString(bytes, index, count);
        // Only UTF-16, in either byte order, counts two bytes per character; every other encoding
        // counts one. Example: count 10 with Encoding.Unicode expects 5 characters.
        var expectedLength = encoding.Equals(Encoding.Unicode) || encoding.Equals(Encoding.BigEndianUnicode) ? count / 2 : count;
        // This loop only pads; a result already at or beyond the expected length is returned
        // unchanged.
        while (returnValue.Length < expectedLength)
        {
            returnValue += " ";
        }
        return returnValue;
    }

    public static string ReadOrderSlices(Encoding encoding, byte[] bytes, int index, int totalBytes)
    {
        // Widths are in characters and are applied in order from the start index.
        var slices = new[]
        {
            10, 30, 30, 30, 9, 30, 20, 20, 80, 10, 10, 10, 14, 14,
            14, 14, 10, 10, 79, 1, 10, 10, 15, 25, 10, 20, 40, 10, 14, 1, 1, 14, 8, 8, 15, 50,
            6, 18, 30, 3, 4, 4, 6, 3, 1, 13, 10, 15, 22, 18, 40, 10, 10, 30, 30, 20, 20, 100,
            100, 20, 40, 40, 40, 40, 40, 1, 417
        };
        return ByteToString.ReadSlices(slices, encoding, bytes, index, totalBytes);
    }

    public static string ReadVehicleSlices(Encoding encoding, byte[] bytes, int index, int totalBytes)
    {
        var slices = new[]
        {
            15, 25, 10, 20, 40, 10, 14, 6, 4, 1, 1, 1, 6, 18, 15,
            10, 14, 14, 4, 4, 6, 4, 1, 1, 1, 1, 1, 1, 4, 4, 80, 350, 3, 4, 4, 6, 3, 30, 1, 6, 6,
            6, 1, 4, 1, 20, 4, 4, 1, 18, 10, 20, 10, 20, 10, 20, 40, 20, 30, 14, 1, 1, 4, 839
        };
        return ByteToString.ReadSlices(slices, encoding, bytes, index, totalBytes);
    }

    private static string ReadSlices(int[] slices, Encoding encoding, byte[] bytes, int index, int totalBytes)
    {
        var charSize = encoding.Equals(Encoding.Unicode) || encoding.Equals(Encoding.BigEndianUnicode) ? 2 : 1;
        // The loop ends when the joined text reaches this many characters or the width table runs
        // out.
        var numberOfChars = totalBytes / charSize;
        var sliceIndex = 0;
        var offsetInBytes = 0;
        var returnValue = string.Empty;
        // The loop body always runs at least once. With totalBytes 0 the first slice is clamped to
        // 0 bytes and the result is empty.
        do
        {
            var numberOfBytesInSlice = slices[sliceIndex] * charSize;
            // Clamps the last slice to the bytes left. Example: totalBytes 25, charSize 1, widths
            // 10 and 30: the first slice is 10 bytes and the second is cut to 15.
            if (offsetInBytes + numberOfBytesInSlice > totalBytes)
            {
                numberOfBytesInSlice = totalBytes - offsetInBytes;
            }
            var valueInSlice = ByteToString.GetString(encoding, bytes, index + offsetInBytes, numberOfBytesInSlice);
            returnValue += valueInSlice;
            offsetInBytes += numberOfBytesInSlice;
            sliceIndex++;
        } while (returnValue.Length < numberOfChars && sliceIndex < slices.Length);
        return returnValue;
    }
}
