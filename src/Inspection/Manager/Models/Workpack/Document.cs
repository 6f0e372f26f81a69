/*
 * A document reference keyed by the document_id string together with WorkpackId, so the same
 * document id can appear in different catalogs, and one row can be linked to several checksheets.
 * The JSON keys are set explicitly, and the workpack link and Checksheet list are kept out of
 * JSON.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;

namespace LorraTix.Inspection.Manager.Models.Workpack
{
    [PrimaryKey("Id", "WorkpackId")]
    public class Document
    {
        [JsonIgnore]
        [ForeignKey("Checksheet")]
        public Guid WorkpackId { get; set; }

        [JsonIgnore]
        public List<Checksheet>? Checksheet { get; set; }

        [JsonPropertyName("doc_type")]
        public string Type { get; set; } = "";

        [JsonPropertyName("document_no_issued")]
        public string NoIssued { get; set; } = "";

        public string Description { get; set; } = "";

        public string DispLink { get; set; } = "";

        [JsonPropertyName("file")]
        public string Filename { get; set; } = "";

        [JsonPropertyName("document_id")]
        public string Id { get; set; } = "";
    }

}
