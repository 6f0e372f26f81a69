/*
 * Builds paths under a Workpacks folder in the app data directory, one subfolder per workpack id,
 * with fixed subfolders for checksheets, the blank checksheet PDF, other documents and photos. For
 * example, GetHeaderPath gives Workpacks/{id}/header.json.
 */
using System;
using System.IO;
using LorraTix.Inspection.Manager.Models.Workpack;

namespace LorraTix.Services.IO
{
    public class PathService : IPathService
    {
        private readonly string _base =
            Path.Combine(FileSystem.AppDataDirectory, "Workpacks");

        public string GetWorkpackPath(Guid catalogId)
            => Path.Combine(_base, catalogId.ToString());

        /// <summary>
        /// Takes the workpack id as a string, unlike the other methods.
        /// </summary>
        public string GetChecksheetPath(string workpackId, string filename)
            => Path.Combine(_base, workpackId, "ics", filename);

        public string GetHeaderPath(Guid workpackId)
            => Path.Combine(_base, workpackId.ToString(), "header.json");

        public string GetTransportJsonPath(Guid workpackId)
            => Path.Combine(_base, workpackId.ToString(), "cs_transport.json");

        public string GetChecksheetPdfPath(Guid workpackId)
            => Path.Combine(_base, workpackId.ToString(), "blank_cs", "cs.pdf");

        public string GetDocumentPath(Guid workpackId, Document doc)
            => Path.Combine(_base, workpackId.ToString(), "other_doc", doc.Filename);

        public string GetPhotoPath(Guid workpackId, Photo photo)
        {
           var path = Path.Combine(_base, workpackId.ToString(), "photos", photo.Filename);
           // Only this method creates its directory, so a photo can be written to the returned
           // path at once.
           Directory.CreateDirectory(Path.GetDirectoryName(path)!);
           return path;
        }
    }
}
