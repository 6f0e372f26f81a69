/*
 * An inspector with a name and a signature. Both carry Required, so data-annotation validation
 * reports the given message when either one is empty.
 */
using System.ComponentModel.DataAnnotations;

namespace LorraTix.Inspection.Manager.Models.Workpack
{
    public class Inspector
    {
        public Guid Id { get; set; }

        [Required(ErrorMessage = "Inspector name is required")]
        public string Name { get; set; } = "";

        [Required(ErrorMessage = "Signature is required")]
        public string Signature { get; set; } = "";
    }
}
