/*
 * The template counterpart of ChecksheetSection: a section with its order, names and input type,
 * whose nested sections and fields live in lists that start empty rather than null.
 */
namespace LorraTix.Inspection.Manager.Models.Workpack.Template
{
    public class TemplateSection
    {
        public int ItemNo { get; set; }
        public bool IsAdditional { get; set; }
        public string FieldName { get; set; } = "";
        public string Name { get; set; } = "";
        public List<TemplateSection> Sections { get; set; } = new List<TemplateSection>();
        public List<TemplateField> Fields { get; set; } = new List<TemplateField>();
        public string InputType { get; set; } = "";
    }
}
