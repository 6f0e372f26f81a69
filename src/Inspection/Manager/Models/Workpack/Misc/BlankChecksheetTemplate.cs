/*
 * Default file names of four blank checksheet PDFs, with the same members and values as the class
 * of the same name declared beside Catalog.
 */
using System.Text.Json.Serialization;

namespace LorraTix.Inspection.Manager.Models.Workpack.Misc
{
    public class BlankChecksheetTemplate
    {
        public string Visual { get; set; } = "visual.pdf";
        public string Close { get; set; } = "close.pdf";
        public string Detailed { get; set; } = "detailed.pdf";
        public string ContinuousSupervision { get; set; } = "cs.pdf";
    }
}
