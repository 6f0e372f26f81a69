namespace LorraTix.Models.DateTimes
{
    public class DateTimeFormats
    {
        /// <summary>
        /// Two-digit year; hh is the 12-hour clock and ff is hundredths of a second.
        /// </summary>
        public const string WorkpackTimestamp = "yy-MM-dd_hh-mm-ff";
    }
}
