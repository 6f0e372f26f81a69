using Microsoft.EntityFrameworkCore;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Utilities.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack;
using JsonSerializer = LorraTix.Inspection.Manager.Serialization.JsonSerializer;
using LorraTix.Inspection.Manager.Models.Workpack.ADHD;
using Action = LorraTix.Inspection.Manager.Models.Workpack.ADHD.Action;

namespace LorraTix.Services.Workpack
{
    /// <summary>
    /// This is for loading JSON files based on the old file structure and serialization that was performed.
    /// </summary>
    public class OldWorkpackDataImporter
    {
        /// <summary>
        /// Used to flag devices without a certificate, which are skipped instead of failing the
        /// import.
        /// </summary>
        WorkpackImportWarningService _warningService;

        public OldWorkpackDataImporter(WorkpackImportWarningService warningService)
        {
            _warningService = warningService;
        }

        /// <summary>
        /// Loads adhd.json from the work pack folder. A missing file is not an error and leaves the
        /// database untouched. User defects, defects and actions are merged into AdhdDetails,
        /// skipping any (DefectsId, CatalogId) key already stored or seen earlier in this import.
        /// </summary>
        public async Task ImportAdhdAsync(InspectionContext db, string path, Guid catalogId)
        {
            try
            {
                var adhdString = await File.ReadAllTextAsync(Path.Combine(path, "adhd.json"));
                var adhd = JsonSerializer.Deserialize<Adhd>(adhdString);

                var existingKeys = await GetExistingAdhdKeysAsync(db, catalogId);
                // Shared by all three collections, so the order of the calls below decides which
                // entry wins. A DefectsId present in both UserDefect and Defect is added once,
                // from UserDefect.
                var processedKeys = new HashSet<(int, Guid)>();

                var userDefects = ProcessAdhdCollection(adhd.UserDefect, catalogId, existingKeys, processedKeys);
                var defects = ProcessAdhdCollection(adhd.Defect, catalogId, existingKeys, processedKeys);
                var actions = ProcessAdhdCollection(adhd.Action, catalogId, existingKeys, processedKeys);

                db.AdhdDetails.AddRange(userDefects);
                db.AdhdDetails.AddRange(defects);
                db.AdhdDetails.AddRange(actions);
                // One save covers all three collections. Any exception other than
                // FileNotFoundException propagates to the caller.
                await db.SaveChangesAsync();
            }
            catch (FileNotFoundException)
            {
                // This is optional, since versions prior to 7.14.0.0 will not have the file
            }
        }
        
        /// <summary>
        /// Loads assoc_eq.json. A missing file, a null result or an empty list returns without
        /// touching the database. Devices are deduplicated by normalized certificate against stored
        /// rows, rows already tracked in this context and earlier entries in the file.
        /// </summary>
        public async Task ImportAssociatedEquipmentAsync(InspectionContext db, string path, Guid catalogId)
        {
            try
            {
                var json = await File.ReadAllTextAsync(Path.Combine(path, "assoc_eq.json"));
                var devices = JsonSerializer.Deserialize<List<AssociatedDevice>>(json);
                
                if (devices == null || devices.Count == 0) return;
                
                var existingNormalizedCerts = await GetExistingNormalizedCertificatesAsync(db, catalogId);
                // Get all tracked entities that we've already added to context (from checksheet imports)
                var trackedNormalizedCerts = GetTrackedNormalizedCertificates(db, catalogId);
                // Ordinal comparison is enough because every value in these sets is already
                // normalized.
                var processedNormalizedCerts = new HashSet<string>(StringComparer.Ordinal);
                
                // Use the helper method to filter out equipment that already exists
                var devicesToAdd = FilterNewAssociatedEquipment(
                    devices, catalogId, existingNormalizedCerts, trackedNormalizedCerts, processedNormalizedCerts);
                
                // Add new devices
                if (devicesToAdd.Count > 0)
                {
                    // The save is skipped when every device was a duplicate or lacked a
                    // certificate.
                    db.AssociatedDevices.AddRange(devicesToAdd);
                    await db.SaveChangesAsync();
                }
            }
            catch (FileNotFoundException)
            {
                // This is optional, since versions prior to 7.16.2 won't have the file
            }
        }
        
        /// <summary>
        /// Replaces AssociatedDevices in checksheets with references from the database, skips even if checksheet data doesn't exist
        /// </summary>
        public async Task ReplaceAssociatedDevicesAsync(InspectionContext db, Catalog catalog, Guid catalogId)
        {
            // Early exit if there are no checksheets with associated devices
            if (catalog.Checksheets.All(ics => ics.AssociatedDevices == null || ics.AssociatedDevices.Count == 0))
                return;
                
            // 1. Get all normalized certificates and build mapping
            var normalizedToActualCert = await GetNormalizedCertificateMappingAsync(db, catalogId);
            
            // 2. Gather all devices from checksheets efficiently
            var allChecksheetDevices = catalog.Checksheets
                .SelectMany(ics => ics.AssociatedDevices ?? new List<AssociatedDevice>())
                .ToList();
                
            // 3. Process devices and build unique collection
            var uniqueDevices = await BuildUniqueDevicesListAsync(db, allChecksheetDevices, catalogId, normalizedToActualCert);
            
            // 4. Replace devices in checksheets
            ReplaceAssociatedEquipmentOnChecksheets(catalog, uniqueDevices);
        }
        
        #region Associated Device Helper Methods
        
        /// <summary>
        /// Gets the set of ADHD detail keys that already exist in the database for the catalog
        /// </summary>
        private static async Task<HashSet<(int, Guid)>> GetExistingAdhdKeysAsync(InspectionContext db, Guid catalogId)
        {
            // The tuple projection runs in memory after the query. The key includes CatalogId so
            // it matches the keys built in ProcessAdhdCollection.
            return new HashSet<(int, Guid)>(
                await db.AdhdDetails
                    .Where(a => a.CatalogId == catalogId)
                    .Select(a => new { a.DefectsId, a.CatalogId })
                    .ToListAsync()
                    .ContinueWith(t => t.Result.Select(a => (a.DefectsId, a.CatalogId))));
        }

        /// <summary>
        /// Dictionary keys are ignored and only the detail lists are read. Every detail gets
        /// catalogId assigned, including ones that end up skipped.
        /// </summary>
        private static List<T> ProcessAdhdCollection<T>(Dictionary<string, List<T>> collection,
            Guid catalogId, HashSet<(int, Guid)> existingKeys,
            HashSet<(int, Guid)> processedKeys) where T : AdhdDetail
        {
            List<T> localNewDetails = new();

            foreach (var (key, details) in collection)
            {
                foreach (var detail in details)
                {
                    // Must be set before building the key, since every entry in existingKeys
                    // carries this catalogId.
                    detail.CatalogId = catalogId;
                    var itemKey = (detail.DefectsId, detail.CatalogId);

                    // The short-circuit keeps already stored keys out of processedKeys. For new
                    // keys the first occurrence is kept and later ones are dropped.
                    if (!existingKeys.Contains(itemKey) && processedKeys.Add(itemKey))
                    {
                        localNewDetails.Add(detail);
                    }
                }
            }

            return localNewDetails;
        }
        
        /// <summary>
        /// Gets a set of normalized certificate numbers that already exist in the database
        /// </summary>
        private static async Task<HashSet<string>> GetExistingNormalizedCertificatesAsync(InspectionContext db, Guid catalogId)
        {
            // Normalization runs in memory on every certificate of the catalog after the query
            // returns.
            return new HashSet<string>(
                (await db.AssociatedDevices
                    .AsNoTracking()
                    .Where(d => d.CatalogId == catalogId)
                    .Select(d => d.Certificate)
                    .ToListAsync())
                .Select(AssociatedDeviceHelper.NormalizeCertificate),
                StringComparer.Ordinal);
        }
        
        /// <summary>
        /// Gets a set of normalized certificate numbers that are currently being tracked by Entity Framework
        /// </summary>
        private static HashSet<string> GetTrackedNormalizedCertificates(InspectionContext db, Guid catalogId)
        {
            // Covers devices added to this context but not yet saved, such as those from
            // checksheet imports; without this they would be inserted twice. Deleted entries are
            // excluded so a device being removed does not block a new one.
            return new HashSet<string>(
                db.ChangeTracker.Entries<AssociatedDevice>()
                    .Where(e => e.Entity.CatalogId == catalogId && e.State != EntityState.Deleted)
                    .Select(e => e.Entity)
                    .ToList()
                    .Select(d => AssociatedDeviceHelper.NormalizeCertificate(d.Certificate)),
                StringComparer.Ordinal);
        }
        
        /// <summary>
        /// Filters associated equipment down to the devices that don't already exist
        /// </summary>
        private List<AssociatedDevice> FilterNewAssociatedEquipment(
            List<AssociatedDevice> devices,
            Guid catalogId, 
            HashSet<string> existingNormalizedCerts,
            HashSet<string> trackedNormalizedCerts,
            HashSet<string> processedNormalizedCerts)
        {
            List<AssociatedDevice> newEquipment = new List<AssociatedDevice>();
            
            foreach (var device in devices)
            {
                // A device with no certificate has nothing to deduplicate or key on, so it is
                // flagged and left out.
                if (string.IsNullOrWhiteSpace(device.Certificate))
                {
                    _warningService.FlagMissingAssociatedDeviceCertificates();
                    continue;
                }

                // Prepare device
                device.Certificate = device.Certificate.Trim();
                // The trimmed certificate above is what gets stored, and it is also what the
                // normalization below compares.
                device.CatalogId = catalogId;
                var normalizedCert = AssociatedDeviceHelper.NormalizeCertificate(device.Certificate);

                // Check if we should add this device
                if (processedNormalizedCerts.Add(normalizedCert) && 
                    !trackedNormalizedCerts.Contains(normalizedCert) &&
                    !existingNormalizedCerts.Contains(normalizedCert))
                {
                    // processedNormalizedCerts.Add runs first, so a certificate is marked even
                    // when it already exists. Later file entries with the same normalized
                    // certificate are skipped, so the first occurrence wins.
                    newEquipment.Add(device);
                }
            }
            
            return newEquipment;
        }
        
        /// <summary>
        /// Gets a dictionary mapping normalized certificates to actual database certificates
        /// </summary>
        private static async Task<Dictionary<string, string>> GetNormalizedCertificateMappingAsync(InspectionContext db, Guid catalogId)
        {
            // First get all normalized certificates with original case preserved
            var certificatesMapping = (await db.AssociatedDevices
                .AsNoTracking()
                .Where(d => d.CatalogId == catalogId)
                .Select(d => d.Certificate)
                .ToListAsync())
                .Select(cert => new { 
                    Original = cert,
                    Normalized = AssociatedDeviceHelper.NormalizeCertificate(cert)
                })
                .ToList();
                
            // Then build the dictionary with normalized key but original value
            return certificatesMapping
                .GroupBy(x => x.Normalized)
                .ToDictionary(
                    g => g.Key,
                    g => g.First().Original,
                    StringComparer.Ordinal);
        }
        
        /// <summary>
        /// Builds a list of unique devices, reusing and updating existing database devices where possible
        /// </summary>
        private async Task<List<AssociatedDevice>> BuildUniqueDevicesListAsync(
            InspectionContext db, 
            List<AssociatedDevice> checksheetDevices,
            Guid catalogId,
            Dictionary<string, string> normalizedToActualCert)
        {
            // Each normalized certificate yields one device: the stored row, updated in place,
            // when one exists; otherwise the first checksheet device carrying that certificate.
            var uniqueDevices = new List<AssociatedDevice>();
            var processedNormalizedCerts = new HashSet<string>(StringComparer.Ordinal);
            
            foreach (var device in checksheetDevices)
            {
                if (string.IsNullOrWhiteSpace(device.Certificate))
                {
                    _warningService.FlagMissingAssociatedDeviceCertificates();
                    continue;
                }
                    
                var normalizedCert = AssociatedDeviceHelper.NormalizeCertificate(device.Certificate);
                
                // Process each unique normalized certificate exactly once
                if (processedNormalizedCerts.Add(normalizedCert))
                {
                    // Try to find an existing device with this normalized certificate
                    if (normalizedToActualCert.TryGetValue(normalizedCert, out var actualCert))
                    {
                        // Looks up by the stored certificate string rather than the normalized
                        // one, with catalogId as the second key value. FindAsync returns a tracked
                        // entity, so the changes below are picked up by the next SaveChanges.
                        var dbDevice = await db.AssociatedDevices.FindAsync(actualCert, catalogId);
                        // Null if the row was removed after the mapping was read. The checksheet
                        // device is then used instead.
                        if (dbDevice != null)
                        {
                            // Update the existing device
                            UpdateDeviceProperties(dbDevice, device, catalogId);
                            uniqueDevices.Add(dbDevice);
                            // The stored device keeps its stored certificate, and the incoming
                            // device is neither trimmed nor kept.
                            continue;
                        }
                    }
                    
                    // If we get here, there's no existing device, so prepare the current one
                    device.Certificate = device.Certificate.Trim();
                    device.CatalogId = catalogId;
                    uniqueDevices.Add(device);
                }
            }
            
            return uniqueDevices;
        }
        
        /// <summary>
        /// Updates the properties of a target device with values from a source device
        /// </summary>
        private static void UpdateDeviceProperties(AssociatedDevice target, AssociatedDevice source, Guid catalogId)
        {
            // A null source value keeps the stored one, and any non-null value overwrites it.
            target.Description = source.Description ?? target.Description;
            target.Manufacturer = source.Manufacturer ?? target.Manufacturer;
            target.Model = source.Model ?? target.Model;
            target.ExRating = source.ExRating ?? target.ExRating;
            target.Group = source.Group ?? target.Group;
            target.Tmax = source.Tmax ?? target.Tmax;
            target.Ip = source.Ip ?? target.Ip;
            target.CatalogId = catalogId;
        }
        
        /// <summary>
        /// Updates checksheets to reference devices from our unique devices collection
        /// </summary>
        private void ReplaceAssociatedEquipmentOnChecksheets(Catalog catalog, List<AssociatedDevice> uniqueDevices)
        {
            // Use our pre-built collection to replace devices in checksheets
            foreach (var checksheet in catalog.Checksheets)
            {
                // Checksheets without devices keep their null or empty list as is.
                if (checksheet.AssociatedDevices == null || checksheet.AssociatedDevices.Count == 0)
                    continue;
                    
                // Replace with references to our unique devices using normalized certificate comparison
                var replacementList = checksheet.AssociatedDevices
                    .Select(d =>
                    {
                        if (string.IsNullOrWhiteSpace(d.Certificate))
                        {
                            _warningService.FlagMissingAssociatedDeviceCertificates();
                            // Entries with a blank certificate are removed from the checksheet and
                            // flagged once more for each occurrence.
                            return null;
                        }
                        var normalizedCert = AssociatedDeviceHelper.NormalizeCertificate(d.Certificate);
                        // This linear scan normalizes every unique device on each lookup. Entries
                        // with the same normalized certificate resolve to the same instance, so
                        // checksheets share one object. A miss returns null and is dropped below.
                        return uniqueDevices.FirstOrDefault(ud => AssociatedDeviceHelper.NormalizeCertificate(ud.Certificate) == normalizedCert);
                    })
                    .Where(device => device != null) // Remove any nulls
                    .Select(device => device!) // Cast from AssociatedDevice? to AssociatedDevice after filtering nulls
                    .ToList();
                
                // We should never have devices that don't exist, but just to be safe
                checksheet.AssociatedDevices = replacementList;
            }
        }

        #endregion
    }
}
