using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Serialization;
using LorraTix.Services.IO;
using LorraTix.Utilities.IO;

namespace LorraTix.Services.Workpack;

/// <summary>
/// Merges the files of several source workpacks into a target workpack when compacting:
/// other-doc/photo content, the transport/header JSON files and the shared BU map.
/// </summary>
public class WorkpackFileMerger
{
    private readonly IPathService _pathService;

    public WorkpackFileMerger(IPathService pathService)
    {
        _pathService = pathService;
    }

    /// <summary>
    /// Copies other-doc and photo files, then copies the transport and header JSON files
    /// where the target lacks them, and finally merges the BU maps.
    /// </summary>
    public async Task CopyFilesAsync(Catalog[] fromCatalogs, Catalog toCatalog)
    {
        string toPath = _pathService.GetWorkpackPath(toCatalog.Id);
        string transportDestination = _pathService.GetTransportJsonPath(toCatalog.Id);
        string headerDestination = _pathService.GetHeaderPath(toCatalog.Id);

        // Transport and header files are copied only when absent, so the first source in array
        // order that has one supplies it.
        foreach (var fromCatalog in fromCatalogs)
        {
            string fromPath = _pathService.GetWorkpackPath(fromCatalog.Id);

            string otherDocSource = Path.Combine(fromPath, "other_doc");
            string otherDocDestination = Path.Combine(toPath, "other_doc");
            await DirectoryService.CopyFilesFromFolderAsync(otherDocSource, otherDocDestination);

            string photoSource = Path.Combine(fromPath, "photos");
            string photoDestination = Path.Combine(toPath, "photos");
            await DirectoryService.CopyFilesFromFolderAsync(photoSource, photoDestination);

            string fromTransport = _pathService.GetTransportJsonPath(fromCatalog.Id);
            string fromHeader = _pathService.GetHeaderPath(fromCatalog.Id);

            CopyJsonIfMissing(fromTransport, transportDestination);
            CopyJsonIfMissing(fromHeader, headerDestination);
        }

        // The BU merge runs after the loop because it reads every source's map.
        await MergeBuMapFilesAsync(fromCatalogs, toCatalog);
    }

    /// <summary>
    /// Merges the BU map files from all source catalogs into a single deduplicated BU map
    /// in the target workpack.
    /// </summary>
    private async Task MergeBuMapFilesAsync(Catalog[] fromCatalogs, Catalog toCatalog)
    {
        var combinedEntries = new List<BuMapEntry>();

        foreach (var fromCatalog in fromCatalogs)
        {
            var buMapEqPath = Paths.BuMapEq(fromCatalog.Id);
            if (File.Exists(buMapEqPath))
            {
                var entries = JsonSerializer.Deserialize<List<BuMapEntry>?>(await File.ReadAllTextAsync(buMapEqPath));
                if (entries is not null)
                {
                    combinedEntries.AddRange(entries);
                }
            }
        }

        // When no source has entries, the target's existing BU map file is left untouched.
        if (combinedEntries.Count == 0)
        {
            return;
        }

        // DistinctBy keeps the first entry per BuMapId, so an earlier source wins over a later
        // one. For example, sources A then B both holding id 7 keep A's entry.
        var deduplicated = combinedEntries.DistinctBy(e => e.BuMapId).ToList();

        // Any file already at this path is replaced by the merged list rather than merged with it.
        var destinationPath = Path.Combine(_pathService.GetWorkpackPath(toCatalog.Id), "bu-map-eq.json");
        var directory = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(deduplicated);
        await File.WriteAllTextAsync(destinationPath, json);
    }

    /// <summary>
    /// Copies a JSON file only when it does not already exist at the destination.
    /// No-op when the source file is missing.
    /// </summary>
    private static void CopyJsonIfMissing(string sourcePath, string destinationPath)
    {
        if (!File.Exists(sourcePath))
        {
            return;
        }

        var directory = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // File.Copy without overwrite throws when the destination exists; this check keeps an
        // earlier source's file in place.
        if (!File.Exists(destinationPath))
        {
            File.Copy(sourcePath, destinationPath);
        }
    }

    /// <summary>
    /// Overwrites the target catalog's iqs.json with the source catalog's iqs.json.
    /// </summary>
    public void CopyIqsFile(Catalog sourceCatalog, Catalog targetCatalog)
    {
        string sourcePath = Path.Combine(_pathService.GetWorkpackPath(sourceCatalog.Id), "iqs.json");
        string destinationPath = Path.Combine(_pathService.GetWorkpackPath(targetCatalog.Id), "iqs.json");
        // Overwrite is enabled, so the target's iqs.json is always replaced. A missing source file
        // throws.
        File.Copy(sourcePath, destinationPath, true);
    }
}
