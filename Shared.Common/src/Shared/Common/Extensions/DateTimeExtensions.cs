namespace Shared.Common.Extensions;

public static class DateTimeExtensions
{
    /// <summary>The last second of the same day (23:59:59).</summary>
    public static DateTime EndOfDay(this DateTime dateTime) => dateTime.Date.AddDays(1).AddSeconds(-1);
}
