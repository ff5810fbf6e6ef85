using System.Globalization;

namespace Landeza.Shared;

public static class CountExtensions
{
    /// <summary>
    /// Formats a count with group separators and no decimals, e.g. 1048576 as "1,048,576".
    /// </summary>
    public static string ToDefaultCount(this long count) => count.ToString("N0", CultureInfo.InvariantCulture);
}
