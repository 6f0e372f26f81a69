/*
 * Holds the display titles of four checksheet sections as string constants so all uses share one
 * spelling.
 */
namespace LorraTix.Inspection.Manager.Models.Workpack.Data;

public static class ChecksheetSectionName
{
    public const string SignOff = "Sign-Off";
    public const string IQS = "Inspection Questions";
    public const string AssocEq = "Associated Equipment";
    public const string Review = "Review";
}
