/*
 * Formats an int as a zero-padded field, e.g. 42 becomes "0042" while 12345 keeps all five digits;
 * -2 and -1 mark all-asterisk and all-blank fields, and other negatives throw FormatException.
 */
namespace Jalvorio.Net.Infrastructure;

using System;

public static class IntExtension
{
    public static string ToAwnString(this int i)
    {
        if (i == -2)
        {
            return "****";
        }
        else if (i == -1)
        {
            return "    ";
        }
        else if (i < 0)
        {
            throw new FormatException($"unknown negative value for int number: {i}");
        }
        else
        {
            return i.ToString("0000");
        }
    }
}
