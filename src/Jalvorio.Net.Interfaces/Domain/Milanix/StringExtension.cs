/*
 * Parses fixed-width protocol fields back into values, reversing the ToAwnString formatters for
 * one-character enum fields, 14-character timestamps and four-character integers, with blank and
 * asterisk fields mapped to the same markers the formatters emit.
 */
namespace Jalvorio.Net.Infrastructure;

using System;
using System.Globalization;
using System.Text;
using Jalvorio.Net.Interfaces.Enums;

public static class StringExtension
{
    /// <summary>
    /// A length of 0 means the whole buffer, and decoding errors, such as a length beyond the
    /// buffer, come back as text instead of being thrown.
    /// </summary>
    public static string DumpString(this byte[] data, int length, Encoding encoding)
    {
        string result;

        if (data == null)
        {
            result = "<null>";
        }
        else
        {
            if (length == 0)
            {
                length = data.Length;
            }

            try
            {
                result = encoding.GetString(data, 0, length);
            }
            catch (Exception ex)
            {
                result = $"DumpString Exception: {ex.Message}";
            }
        }

        return result;
    }

    public static bool IsNotNullOrBlank(this string? s)
    {
        if (s == null)
        {
            return false;
        }

        // Whitespace-only strings count as blank, so "  " returns false.
        if (s.Trim() == string.Empty)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only the first ASCII byte counts, so "AB" gives value 65; an empty string throws
    /// IndexOutOfRangeException.
    /// </summary>
    public static BlobSequence ToBlobSequence(this string data) => (BlobSequence)Encoding.ASCII.GetBytes(data)[0];

    public static DataType ToDataType(this string data) => (DataType)Encoding.ASCII.GetBytes(data)[0];

    public static DateTime ToDateTime(this string s)
    {
        // Any whitespace-only input, including an empty string, maps to ticks 1, while only the
        // exact 14-asterisk string maps to ticks 0.
        if (s.Trim() == string.Empty)
        {
            return new DateTime(1);
        }
        else if (s == "**************")
        {
            return new DateTime(0);
        }
        else
        {
            return DateTime.ParseExact(s, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }
    }

    public static HeaderId ToHeaderId(this string data) => (HeaderId)Encoding.ASCII.GetBytes(data)[0];

    /// <summary>
    /// Exactly four blanks give -1 and four asterisks -2; otherwise a failed parse returns 0 unless
    /// throws is true, so "ab" silently gives 0.
    /// </summary>
    public static int ToInt(this string s, bool throws = false)
    {
        if (s == "    ")
        {
            return -1;
        }
        else if (s == "****")
        {
            return -2;
        }
        else if (!throws)
        {
            int.TryParse(s, out int i);
            return i;
        }
        else
        {
            return int.Parse(s);
        }
    }

    public static LoginAction ToLoginAction(this string data) => (LoginAction)Encoding.ASCII.GetBytes(data)[0];

    public static Operation ToOperation(this string data) => (Operation)Encoding.ASCII.GetBytes(data)[0];

    public static ReferenceId ToReferenceId(this string data) => (ReferenceId)Encoding.ASCII.GetBytes(data)[0];

    public static RepeatInfo ToRepeatInfo(this string data) => (RepeatInfo)Encoding.ASCII.GetBytes(data)[0];

    public static MessageSeverity ToSeverity(this string data) => (MessageSeverity)Encoding.ASCII.GetBytes(data)[0];
}
