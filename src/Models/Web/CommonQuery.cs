/*
 * Query-string keys for filters and a checksheet id, plus the ',' separator held as a char.
 */
namespace LorraTix.Models.Web;

public static class CommonQuery
{
    public const string Filters = "filters";
    public const string ChecksheetId = "csId";
    public const char Separator = ',';
}
