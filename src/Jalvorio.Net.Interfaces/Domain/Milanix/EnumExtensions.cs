/*
 * Turns protocol enums into one-character wire strings: each ToAwnString casts the value to a byte
 * and decodes it as ASCII, so a value of 65 yields "A". The To... parsers in StringExtension read
 * that first byte back into the enum.
 */
namespace Jalvorio.Net.Infrastructure;

using System.Text;
using Jalvorio.Net.Interfaces.Enums;

public static class EnumExtensions
{
    /// <summary>
    /// True only for BlobBegin and BlobEnd.
    /// </summary>
    public static bool IsBlob(this DataType dt) => dt == DataType.BlobBegin || dt == DataType.BlobEnd;

    public static string ToAwnString(this BlobSequence id)
    {
        // The cast keeps only the low byte, and ASCII decoding turns a byte above 127 into a "?"
        // replacement character.
        byte[] data = { (byte)id };
        return Encoding.ASCII.GetString(data);
    }

    public static string ToAwnString(this DataType id)
    {
        byte[] data = { (byte)id };
        return Encoding.ASCII.GetString(data);
    }

    public static string ToAwnString(this HeaderId id)
    {
        byte[] data = { (byte)id };
        return Encoding.ASCII.GetString(data);
    }

    public static string ToAwnString(this LoginAction id)
    {
        byte[] data = { (byte)id };
        return Encoding.ASCII.GetString(data);
    }

    public static string ToAwnString(this MessageSeverity id)
    {
        byte[] data = { (byte)id };
        return Encoding.ASCII.GetString(data);
    }

    public static string ToAwnString(this Operation id)
    {
        byte[] data = { (byte)id };
        return Encoding.ASCII.GetString(data);
    }

    public static string ToAwnString(this ReferenceId id)
    {
        byte[] data = { (byte)id };
        return Encoding.ASCII.GetString(data);
    }

    public static string ToAwnString(this RepeatInfo id)
    {
        byte[] data = { (byte)id };
        return Encoding.ASCII.GetString(data);
    }
}
