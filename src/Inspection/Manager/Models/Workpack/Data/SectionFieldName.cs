/*
 * Holds snake-case keys for checksheet sections and fields; several are built by concatenation, so
 * changing a base constant renames the keys derived from it.
 */
namespace LorraTix.Inspection.Manager.Models.Workpack.Data;

public static class SectionFieldName
{
    public const string EquipmentData = "equipment_data";
    public const string CustomFields = "custom_fields";

    public const string OtherPrefix = "other_";
    /// <summary>
    /// Evaluates to "other_assoc_eq_details".
    /// </summary>
    public const string OtherAssocEqDetails = OtherPrefix + "assoc_eq_details";
    
    public const string IQS = "iqs";
    public const string AssocEq = "assoc_eq";
    public const string SignOff = "sign_off";
    public const string Additional = "additional";
    /// <summary>
    /// Evaluates to "additional_defect", and UserActions below to "additional_action".
    /// </summary>
    public const string UserDefects = Additional + "_defect";
    public const string UserActions = Additional + "_action";
    public const string Review = "review";
}
