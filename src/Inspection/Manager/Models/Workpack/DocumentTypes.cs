/*
 * Short string codes for the two workpack document types.
 */
namespace LorraTix.Inspection.Manager.Models.Workpack;

public static class DocumentTypes
{
    public const string Certificate = "cert";
    public const string ExternalDoc = "external_doc";
}
