/*
 * Holds snake-case keys for four equipment data fields as string constants.
 */
namespace LorraTix.Inspection.Manager.Models.Workpack.Data;

public static class DataFieldName
{
    public const string TagNo = "tag_no";
    public const string Description = "description";
    public const string Location = "location";
    public const string Area = "area";
}
