/*
 * Builds document-viewer routes for a catalog and opens them through the windows management
 * service, passing the given documents' ids as a comma-separated filters query.
 */
using LorraTix.Inspection.Manager.Models.Workpack;

namespace LorraTix.Services.Navigation;

public class DocumentsWindowsService(IWindowsManagementService windowsManagementService)
{
    public void Open(Guid catalogId, IEnumerable<Document> docs)
    {
        var ids = string.Join(',', docs.Select(doc => doc.Id));

        windowsManagementService.OpenWindow($"/document/{catalogId}?filters={ids}");
    }

    public void OpenWithDocument(string docId, Guid catalogId, IEnumerable<Document> docs, Guid? checksheetId = null)
    {
        var ids = string.Join(',', docs.Select(doc => doc.Id));
        // The csId parameter is added only when a checksheet id is given; otherwise the query ends
        // after the filters.
        var checksheetParam = checksheetId.HasValue ? $"&csId={checksheetId.Value}" : "";

        windowsManagementService.OpenWindow($"/document/{catalogId}/{docId}?filters={ids}{checksheetParam}");
    }
}
