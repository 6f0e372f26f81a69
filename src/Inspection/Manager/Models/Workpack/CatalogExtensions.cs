/*
 * Makes the checksheets of a catalog share one object for each linked document, photo and device.
 * It first gathers the distinct items across all checksheets, matching documents and photos by Id
 * and devices by Certificate, and stamps each one with the catalog's Id. It then replaces every
 * entry in each checksheet's lists with the matching shared object. Checksheets and each
 * checksheet's Documents, Photos and AssociatedDevices must be non-null before the call.
 */
using System.Text.Json;

namespace LorraTix.Inspection.Manager.Models.Workpack;

public static class CatalogExtensions
{
    public static void RemapLinkedEntities(this Catalog catalog)
    {
        // DistinctBy keeps the first occurrence, so when two checksheets carry different copies
        // with the same Id, the first checksheet's copy is the one every checksheet ends up with.
        var distinctDocuments = catalog.Checksheets
            .SelectMany(cs => cs.Documents)
            .DistinctBy(doc => doc.Id)
            .ToList();

        distinctDocuments.ForEach(doc => doc.WorkpackId = catalog.Id);

        var distinctPhotos = catalog.Checksheets
            .SelectMany(cs => cs.Photos)
            .DistinctBy(photo => photo.Id)
            .ToList();

        distinctPhotos.ForEach(photo => photo.WorkpackId = catalog.Id);

        var distinctDevices = catalog.Checksheets
            .SelectMany(cs => cs.AssociatedDevices)
            .DistinctBy(device => device.Certificate)
            .ToList();

        distinctDevices.ForEach(device => device.CatalogId = catalog.Id);

        // Each list keeps its order and length, and only the object in each slot changes. For
        // example, if two checksheets each hold their own copy of document D, afterwards both
        // point at the same D.
        foreach (var checksheet in catalog.Checksheets)
        {
            for (int i = 0; i < checksheet.Documents.Count; i++)
            {
                checksheet.Documents[i] = distinctDocuments.FirstOrDefault(doc => doc.Id == checksheet.Documents[i].Id);
            }

            for (int i = 0; i < checksheet.Photos.Count; i++)
            {
                checksheet.Photos[i] = distinctPhotos.FirstOrDefault(photo => photo.Id == checksheet.Photos[i].Id);
            }

            for (int i = 0; i < checksheet.AssociatedDevices.Count; i++)
            {
                checksheet.AssociatedDevices[i] = distinctDevices.FirstOrDefault(device => device.Certificate == checksheet.AssociatedDevices[i].Certificate);
            }
        }
    }
}
