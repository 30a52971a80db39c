/*
 * Renders a DateTime as a fixed 14-character yyyyMMddHHmmss field, with tick values 0 and 1
 * standing for an all-asterisk and an all-blank field.
 */
namespace Jalvorio.Net.Infrastructure;

using System;

public static class DateTimeExtension
{
    public static string ToAwnString(this DateTime dt)
    {
        if (dt.Ticks == 0)
        {
            return "**************";
        }
        else if (dt.Ticks == 1)
        {
            return "              ";
        }
        else
        {
            return dt.ToString("yyyyMMddHHmmss");
        }
    }
}
