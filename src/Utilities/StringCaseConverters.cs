using LorraTix.Inspection.Manager.Extensions;

namespace LorraTix.Utilities;

public static class StringCaseConverters
{
    /// <summary>
    /// "NotStarted" becomes "not_started", as StringExtensions.ToSnakeCase does.
    /// </summary>
    public static string PascalToSnakeCase(string value) => value.ToSnakeCase();
}
