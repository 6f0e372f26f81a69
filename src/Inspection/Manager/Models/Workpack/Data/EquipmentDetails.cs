/*
 * Technical detail of one Equipment: manufacturer, model, serial and certificate fields, plus
 * ExRatings and AreaClassification. EquipmentId and the Equipment back-reference stay out of JSON,
 * so the detail nests under its equipment without looping back.
 */
using System.Text.Json.Serialization;

namespace LorraTix.Inspection.Manager.Models.Workpack.Data
{
    public class EquipmentDetails
    {
        public Guid Id { get; set; }

        [JsonIgnore]
        public Guid EquipmentId { get; set; }

        [JsonIgnore]
        public Equipment Equipment { get; set; }
        public DataField Manufacturer { get; set; } = new DataField();
        public DataField Model { get; set; } = new DataField();
        public DataField SerialNo { get; set; } = new DataField();
        public DataField CertificateNo { get; set; } = new DataField();
        public ExRatings ExRatings { get; set; } = new ExRatings();
        public AreaClassification AreaClassification { get; set; } = new AreaClassification();
    }
}
