using NLog;

namespace Jalvorio.Net.Service.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// The NLog level of a settings value such as "Info"; Info when empty.
    /// </summary>
    public static LogLevel FromString(this string level)
    {
        // Null counts as empty and gives Info. Any other text is parsed by NLog by level name.
        return string.IsNullOrEmpty(level) ? LogLevel.Info : LogLevel.FromString(level);
    }
}
