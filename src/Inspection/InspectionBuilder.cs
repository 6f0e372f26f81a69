/*
 * Builds the fixed checksheet sections that follow a template's header: an associated equipment
 * section, an additional section holding three empty additional-item groups, and a sign-off
 * section with one signature field per role. Callers pass the count of sections already present,
 * and each numbered section gets that count plus one.
 */
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Data;

namespace LorraTix.Inspection;

public static class InspectionBuilder
{
    public static ChecksheetSection CreateAssociatedEquipment(int itemNo)
    {
        return new ChecksheetSection
        {
            ItemNo = itemNo + 1,
            Name = "Associated Equipment",
            FieldName = "assoc_eq"
        };
    }
    
    public static ChecksheetSection CreateAdditional(int itemNo)
    {
        // Each child takes the list's count before it is added, so the three children are numbered
        // 0, 1 and 2 in the order shown.
        var sections = new List<ChecksheetSection>();
        
        sections.Add(CreateAdditionalSection(sections.Count, "additional_defect", "Additional Defects"));
        sections.Add(CreateAdditionalSection(sections.Count, "additional_action", "Follow Up Actions"));
        sections.Add(CreateAdditionalSection(sections.Count, "additional_remark", "Remarks"));

        return new ChecksheetSection
        {
            ItemNo = itemNo + 1,
            FieldName = "additional",
            Name = "Additional",
            Sections = sections
        };
    }

    /// <summary>
    /// Children start with an empty Sections list rather than null and are flagged IsAdditional.
    /// </summary>
    private static ChecksheetSection CreateAdditionalSection(int itemNo, string fieldName, string name)
    {
        return new ChecksheetSection
        {
            ItemNo = itemNo,
            FieldName = fieldName,
            Name = name,
            InputType = "additional-item",
            IsAdditional = true,
            Sections = new List<ChecksheetSection>()
        };
    }

    /// <summary>
    /// Holds the default role labels keyed by signature field name; CreateSignOff falls back to
    /// these labels, and the service also passes this same dictionary as the sign-off input.
    /// </summary>
    public static Dictionary<string, SignOffData> DefaultSignatureFields = new()
    {
        {
            "inspector", new SignOffData
            {
                CustomRoleLabel = "Inspector"
            }
        },
        {
            "user_role_1", new SignOffData
            {
                CustomRoleLabel = "Reviewer"
            }
        },
        {
            "user_role_2", new SignOffData
            {
                CustomRoleLabel = "Approver"
            }
        }
    };
    
    public static ChecksheetSection CreateSignOff(Dictionary<string, SignOffData> signOffData)
    {
        // ItemNo is fixed at 999, whatever number of sections comes before it.
        var signOff = new ChecksheetSection
        {
            ItemNo = 999, FieldName = "sign_off", Name = "Sign-Off", Fields = new List<DataField>()
        };

        var itemNo = 0;
        
        foreach (var (key, value) in signOffData)
        {
            // A blank label or the literal "none" falls back to the default for the same key, so
            // such a key must exist in DefaultSignatureFields or the lookup throws.
            var role = string.IsNullOrWhiteSpace(value.CustomRoleLabel) || value.CustomRoleLabel == "none"
                ? DefaultSignatureFields[key].CustomRoleLabel
                : value.CustomRoleLabel;

            signOff.Fields.Add(new DataField
            {
                FieldName = key, 
                Name = role,
                InputType = "signature",
                ColSpan = 4,
                Editable = true,
                ItemNo = itemNo++
            });
        }
        
        return signOff;
    }
}
