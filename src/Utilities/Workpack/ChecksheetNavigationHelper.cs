using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Inspection.Manager.Models.Workpack.Misc;

namespace LorraTix.Utilities.Workpack;

public static class ChecksheetNavigationHelper
{
    private static readonly string[] Grades =
    [
        InspectionGrade.Detailed, InspectionGrade.Close, InspectionGrade.Visual, InspectionGrade.ContinuousSupervision
    ];

    /// <summary>
    /// The CSS class of a section in the side panel: complete when no visible field of the section
    /// is open, in progress when some are, not started when all are. A section without visible
    /// fields gets no class.
    /// </summary>
    public static string GetSectionColorCode(ChecksheetSection section, Checksheet checksheet)
    {
        var fields = InspectionQuestionHelper.AllFields([section])
            .Where(field => !field.IsHidden && field.Editable)
            .ToList();
        if (fields.Count == 0)
            return "";

        var filled = fields.Count(field => !IsOpen(field));
        return filled == fields.Count ? "section-complete"
            : filled > 0 ? "section-in-progress"
            : "section-not-started";
    }

    /// <summary>
    /// The first visible check item, in section order, that is not checked yet; null when none is
    /// left.
    /// </summary>
    public static DataField? GetNextTodoInspection(List<ChecksheetSection>? sections, string grade)
        => InspectionQuestionHelper.AllFields(sections)
            .FirstOrDefault(field => field.InputType == InputType.CheckItem && !field.IsHidden && IsOpen(field));

    /// <summary>
    /// A field without a value, or a check item still "NC" (not checked).
    /// </summary>
    private static bool IsOpen(DataField field)
        => string.IsNullOrEmpty(field.Value) || (field.InputType == InputType.CheckItem && field.Value == "NC");

    /// <summary>
    /// D, C, V, X and back to D; an unknown grade starts the cycle at D.
    /// </summary>
    public static string GetNextGrade(string grade)
        => Grades[(Array.IndexOf(Grades, grade) + 1) % Grades.Length];
}
