/*
 * An equipment record whose identifying values (tag, description, area, location, service and
 * site) are DataField entries, with technical data held in Details. Every member starts as a new
 * instance, so none is null after construction.
 */
namespace LorraTix.Inspection.Manager.Models.Workpack.Data
{
    public class Equipment
    {
        public Guid Id { get; set; }
        public DataField TagNo { get; set; } = new DataField();
        public DataField Description { get; set; } = new DataField();
        public DataField Area { get; set; } = new DataField();
        public DataField Location { get; set; } = new DataField();
        public DataField Service { get; set; } = new DataField();
        public DataField Site { get; set; } = new DataField();
        public EquipmentDetails Details { get; set; } = new EquipmentDetails();
    }
}
