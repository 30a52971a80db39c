/*
 * Sets the machine clock through the Win32 SetSystemTime call by copying a DateTime's date and
 * time fields into a struct laid out like the native SYSTEMTIME.
 */
using System;
using System.Runtime.InteropServices;
using NLog;

namespace Jalvorio.Net.Platform
{
    /// <summary>
    /// Sequential layout with ushort fields in this order lets the struct match the native layout
    /// field for field, so neither the order nor the sizes can change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SystemTime
    {
        public ushort Year;
        public ushort Month;
        public ushort DayOfWeek;
        public ushort Day;
        public ushort Hour;
        public ushort Minute;
        public ushort Second;
        public ushort Millisecond;
    }

    public static class Win32Time
    {
        private static readonly ILogger s_Logger = LogManager.GetCurrentClassLogger();

        [DllImport("kernel32.dll", EntryPoint = "SetSystemTime", SetLastError = true)]
        private static extern bool Win32SetSystemTime(ref SystemTime sysTime);

        public static bool SetSystemTime(DateTime time)
        {
            // DayOfWeek and Millisecond stay zero. The other fields are cast from the DateTime as
            // given, with no time-zone conversion here.
            SystemTime st = new SystemTime
              {
                Year = (ushort)time.Year,
                Month = (ushort)time.Month,
                Day = (ushort)time.Day,
                Hour = (ushort)time.Hour,
                Minute = (ushort)time.Minute,
                Second = (ushort)time.Second
            };
            bool res = Win32SetSystemTime(ref st);
            s_Logger.Debug($"Win32SetSystemTime.SetSystemTime: time={time}, res={res}");
            return (res);
        }
    }
}
