/*
 * A single form value holding an initial value, a current value, a comment and a dropdown choice,
 * with a string-keyed history dictionary for each of the last three, plus layout hints such as
 * ItemNo, ColSpan, Editable and IsHidden. It may link to an InspectionQuestion through
 * InspectionQuestionId. The navigation itself is kept out of JSON, so only the id is serialized.
 */
using System.Text.Json.Serialization;

namespace LorraTix.Inspection.Manager.Models.Workpack.Data
{    
    public class DataField
    {
        public Guid Id { get; set; }
        public string FieldName { get; set; } = "";
        public string Name { get; set; } = "";
        public string InitialValue { get; set; } = "";
        public string Value { get; set; } = "";
        public Dictionary<string, string> ValueHistory { get; set; } = new Dictionary<string, string>();
        public string InputType { get; set; } = "";
        public string DataType { get; set; } = "";
        public string Description { get; set; } = "";
        public string Comment { get; set; } = "";
        public Dictionary<string, string> CommentHistory { get; set; } = new Dictionary<string, string>();
        public int ItemNo { get; set; }
        public int ColSpan { get; set; }
        public bool Editable { get; set; }
        public bool IsHidden { get; set; }
        public string DropdownValue { get; set; } = "";
        public DateTime? LastUpdate { get; set; }
        public Dictionary<string, string> DropdownValueHistory { get; set; } = new Dictionary<string, string>();
        public Guid? InspectionQuestionId { get; set; }
        [JsonIgnore]
        public InspectionQuestion? InspectionQuestion { get; set; }
    }
}
