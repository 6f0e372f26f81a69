/*
 * Layout of one field in a checksheet template, carrying the position, names, types, column span
 * and editable flag that a DataField also holds.
 */
namespace LorraTix.Inspection.Manager.Models.Workpack.Template
{
    public class TemplateField
    {
        public int ItemNo { get; set; }
        public string FieldName { get; set; } = "";
        public string Name { get; set; } = "";
        public string DataType { get; set; } = "";
        public string InputType { get; set; } = "";
        public int ColSpan { get; set; }
        public bool Editable { get; set; }
    }
}
