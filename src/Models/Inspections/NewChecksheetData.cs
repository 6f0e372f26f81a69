/*
 * Input model for creating a checksheet, with data annotations on the tag number.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace LorraTix.Models.Inspections
{
    public class NewChecksheetData
    {
        public Guid CatalogId { get; set; }

        /// <summary>
        /// The empty default fails Required validation, because empty strings are rejected unless
        /// AllowEmptyStrings is set.
        /// </summary>
        [Required]
        [DisplayName("Tag No.")]
        public string TagNo { get; set; } = "";


        public string Description { get; set; } = "";

        /// <summary>
        /// Grade starts as "D", so a form the user leaves untouched keeps that grade.
        /// </summary>
        public string Grade { get; set; } = "D";

        public string Area { get; set; } = "";

        public string Location { get; set; } = "";
    }
}
