using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Data;

namespace LorraTix.Utilities.Workpack;

public static class InspectionQuestionHelper
{
    /// <summary>
    /// Shows a check item only when its question applies to the sheet's grade (InspGrade lists the
    /// grade letters it applies to; empty applies to every grade) and to one of the sheet's
    /// protection types (its Prot flag is 1). A sheet without protection types filters by grade
    /// only.
    /// </summary>
    public static void UpdateFieldVisibility(Checksheet checksheet)
    {
        foreach (var field in AllFields(checksheet.Sections))
        {
            if (field.InputType != InputType.CheckItem || field.InspectionQuestion == null)
                continue;

            field.IsHidden = !AppliesToGrade(field.InspectionQuestion, checksheet.Grade)
                || !AppliesToProtectionTypes(field.InspectionQuestion, checksheet.ProtectionType);
        }
    }

    private static bool AppliesToGrade(InspectionQuestion question, string grade)
        => string.IsNullOrEmpty(question.InspGrade)
            || question.InspGrade.Contains(grade, StringComparison.OrdinalIgnoreCase);

    private static bool AppliesToProtectionTypes(InspectionQuestion question, List<string>? protectionTypes)
    {
        var types = protectionTypes?.Where(type => !string.IsNullOrEmpty(type)).ToList();
        if (types == null || types.Count == 0)
            return true;

        return types.Any(type => type.ToLowerInvariant() switch
        {
            "d" => question.ProtD == 1,
            "e" => question.ProtE == 1,
            "nr" => question.ProtNr == 1,
            "n" => question.ProtN == 1,
            "i" => question.ProtI == 1,
            "m" => question.ProtM == 1,
            "t" => question.ProtT == 1,
            "p" => question.ProtP == 1,
            "dip" => question.ProtDip == 1,
            _ => false
        });
    }

    internal static IEnumerable<DataField> AllFields(IEnumerable<ChecksheetSection>? sections)
    {
        foreach (var section in sections ?? [])
        {
            foreach (var field in section.Fields ?? [])
                yield return field;
            foreach (var field in AllFields(section.Sections))
                yield return field;
        }
    }
}
