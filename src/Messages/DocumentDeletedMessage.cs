/*
 * Pairs a checksheet Guid with a document id, which defaults to empty rather than null.
 */
namespace LorraTix.Messages
{
    public class DocumentDeletedMessage
    {
        public Guid ChecksheetId { get; set; }
        public string DocumentId { get; set; } = string.Empty;
    }
}
