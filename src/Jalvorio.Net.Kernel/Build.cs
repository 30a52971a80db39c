using System;

namespace Jalvorio.Net.Kernel;

/// <summary>
/// Build information, including the expiry of beta versions.
/// </summary>
internal static class Build
{
    internal static readonly bool IsBeta = false;
    private static readonly DateTime Date = new(2026, 09, 14);
    private const int TestingDays = 75; // Days of functionality in testing version

    /// <summary>
    /// Returns the days left until beta version expires.
    /// </summary>
    /// <returns>Number of days remaining, or -1 if not in beta mode</returns>
    internal static int GetDaysLeft()
    {
        if (IsBeta)
        {
            // Comparing whole dates ignores the time of day, so the count drops only at local
            // midnight.
            var dateSpan = Date.AddDays(TestingDays).Date - DateTime.Now.Date;
            // Expired builds return 0, never negative, keeping -1 free to mean not beta.
            return dateSpan.Days <= 0 ? 0 : dateSpan.Days;
        }

        return -1;
    }
}
