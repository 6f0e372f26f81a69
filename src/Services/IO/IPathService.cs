/*
 * Contract that builds path strings from catalog and workpack ids, documents and photos;
 * GetChecksheetPath alone takes its workpack id as a string instead of a Guid.
 */
using LorraTix.Inspection.Manager.Models.Workpack;

namespace LorraTix.Services.IO;

public interface IPathService
{
    string GetWorkpackPath(Guid catalogId);
    string GetChecksheetPath(string workpackId, string filename);
    string GetHeaderPath(Guid workpackId);
    string GetTransportJsonPath(Guid workpackId);
    string GetChecksheetPdfPath(Guid workpackId);
    string GetDocumentPath(Guid workpackId, Document doc);
    string GetPhotoPath(Guid workpackId, Photo photo);
}
