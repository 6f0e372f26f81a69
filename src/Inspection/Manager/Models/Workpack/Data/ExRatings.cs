/*
 * Splits an equipment item's ratings into three groups: EquipmentExRatings, Electrical and
 * IsDeviceDetails, each a class made only of DataField properties. Every property at every level
 * starts as a new instance, so a fresh ExRatings already holds a full tree of empty fields and
 * code can write to any leaf directly.
 */
using System.Text.Json.Serialization;

namespace LorraTix.Inspection.Manager.Models.Workpack.Data
{
    public class ExRatings
    {
        public EquipmentExRatings Equipment { get; set; } = new EquipmentExRatings();
        public Electrical Electrical { get; set; } = new Electrical();
        public IsDeviceDetails IsDeviceDetails { get; set; } = new IsDeviceDetails();
    }

    /// <summary>
    /// Shares several member names with AreaClassification (Epl, Tmax, AmbTmin, AmbTmax, Ip), but
    /// these are separate DataField instances and nothing here links the two.
    /// </summary>
    public class EquipmentExRatings
    {
        public DataField ExProtConcept { get; set; } = new DataField();
        public DataField Epl { get; set; } = new DataField();
        public DataField Subgroup { get; set; } = new DataField();
        public DataField Tmax { get; set; } = new DataField();
        public DataField AmbTmin { get; set; } = new DataField();
        public DataField AmbTmax { get; set; } = new DataField();
        public DataField Ip { get; set; } = new DataField();
    }

    public class Electrical
    {
        public DataField Voltage { get; set; } = new DataField();
        public DataField Amps { get; set; } = new DataField();
        public DataField Hz { get; set; } = new DataField();
        public DataField KW { get; set; } = new DataField();
        public DataField Rpm { get; set; } = new DataField();
        public DataField IaIn { get; set; } = new DataField();
        public DataField TE { get; set; } = new DataField();
    }

    public class IsDeviceDetails
    {
        public DataField IsSimple { get; set; } = new DataField();
        public DataField Ui { get; set; } = new DataField();
        public DataField Ii { get; set; } = new DataField();
        public DataField Pi { get; set; } = new DataField();
        public DataField Ci { get; set; } = new DataField();
        public DataField Li { get; set; } = new DataField();
    }
}
