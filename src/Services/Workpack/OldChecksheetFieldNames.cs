/*
 * Two snake-case checksheet field keys, visible only inside this assembly.
 */
namespace LorraTix.Services.Workpack;

internal static class OldChecksheetFieldNames
{
    public const string IsSimple = "is_simple";
    public const string ExrProt = "exr_prot";
}
