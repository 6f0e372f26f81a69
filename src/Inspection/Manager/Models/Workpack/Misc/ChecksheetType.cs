/*
 * Two checksheet kinds: SystemChecksheet is 0 and BlankChecksheet is 1.
 */
namespace LorraTix.Inspection.Manager.Models.Workpack.Misc;

public enum ChecksheetType
{
    SystemChecksheet,
    BlankChecksheet
}
