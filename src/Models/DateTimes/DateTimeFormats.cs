namespace LorraTix.Models.DateTimes
{
    public class DateTimeFormats
    {
        /// <summary>
        /// Two-digit year; HH is the 24-hour clock and ff is hundredths of a second.
        /// </summary>
        public const string WorkpackTimestamp = "yy-MM-dd_HH-mm-ss-ff";
    }
}
