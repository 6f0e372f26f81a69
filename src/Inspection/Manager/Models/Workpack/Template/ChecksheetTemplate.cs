/*
 * The root of a blank checksheet layout: a list of top-level TemplateSection entries that starts
 * empty.
 */
namespace LorraTix.Inspection.Manager.Models.Workpack.Template
{
    public class ChecksheetTemplate
    {
        public List<TemplateSection> Sections { get; set; } = new List<TemplateSection>();
    }
}
