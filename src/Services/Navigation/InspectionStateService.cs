/*
 * Holds navigation state that inspection pages share: the last opened and selected checksheets,
 * the document and associated-device filter selections, saved grid states, and a per-catalog cache
 * of workpack data. Each cache entry is stamped with UTC time when stored and counts as expired
 * five minutes later. Reading an expired entry removes it and returns null, and a timer sweeps out
 * expired entries every two minutes. Every cache access takes one lock, because the timer callback
 * runs on a thread-pool thread while pages read and write the cache.
 */
using System.Runtime.CompilerServices;
using LorraTix.Inspection.Manager.Models.Workpack;
using Telerik.Blazor.Components;

namespace LorraTix.Services.Navigation;

public class InspectionStateService
{
    // Workpack data caching
    private readonly Dictionary<Guid, WorkpackCacheEntry> _workpackCache = new();
    /// <summary>
    /// Guards _workpackCache in every cache method here and in the timer callback.
    /// </summary>
    private readonly object _cacheLock = new();

    // Timer for automatic cache cleanup
    private readonly Timer _cleanupTimer;
    public Guid? LastOpenedChecksheetId { get; set; } = null;
    public HashSet<Guid>? SelectedChecksheetIds { get; set; } = null;
    public Guid? CatalogIdForSelectedChecksheetIds { get; set; } = null;

    // Filter state properties
    public bool IsDocumentFilterOn { get; set; } = false;
    public bool IsAssociatedDeviceFilterOn { get; set; } = false;
    public HashSet<string>? SelectedDocumentIdsForFilter { get; set; } = null;
    public HashSet<AssociatedDeviceKey>? SelectedAssociatedDeviceKeysForFilter { get; set; } = null;

    // Grid state storage for workpack pages
    public GridState<Checksheet>? ChecksheetGridState;
    public GridState<Document>? DocumentGridState;

    /// <summary>
    /// The first sweep runs two minutes after construction and then repeats at the same period.
    /// </summary>
    public InspectionStateService()
    {
        // Set up automatic cache cleanup every 2 minutes
        _cleanupTimer = new Timer(CleanupExpiredCacheCallback, null,
            TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(2));
    }

    /// <summary>
    /// Composite key for associated device filtering that combines both certificate and catalog ID
    /// to ensure proper filtering across different workpacks
    /// </summary>
    public class AssociatedDeviceKey
    {
        public string Certificate { get; set; } = null!;
        public Guid CatalogId { get; set; }




        /// <summary>
        /// Two keys are equal only when both the certificate string (compared ordinally and
        /// case-sensitively) and the catalog id match, so one certificate in two catalogs gives two
        /// distinct keys.
        /// </summary>
        public override bool Equals(object? obj)
        {
            return obj is AssociatedDeviceKey key &&
                   Certificate == key.Certificate &&
                   CatalogId == key.CatalogId;
        }

        public override int GetHashCode()
        {
            // Hashes the same two fields that Equals compares, which keeps HashSet lookups
            // consistent with equality.
            return HashCode.Combine(Certificate, CatalogId);
        }
    }

    public class WorkpackCacheEntry
    {
        public Catalog Catalog { get; set; } = null!;
        public List<Document> Documents { get; set; } = null!;
        public List<AssociatedDevice> AssociatedDevices { get; set; } = null!;
        public DateTime CachedAt { get; set; }
    }

    private void CleanupExpiredCacheCallback(object? state)
    {
        ClearExpiredCache();
    }

    public void CacheWorkpackData(Guid catalogId, Catalog catalog, IEnumerable<Document> documents, IEnumerable<AssociatedDevice> devices)
    {
        lock (_cacheLock)
        {
            // Replaces any existing entry for the catalog and copies both sequences into new
            // lists, so later changes to the caller's collections don't alter the cache. CachedAt
            // restarts the five-minute window.
            _workpackCache[catalogId] = new WorkpackCacheEntry
            {
                Catalog = catalog,
                Documents = [.. documents],
                AssociatedDevices = [.. devices],
                CachedAt = DateTime.UtcNow
            };
        }
    }

    public WorkpackCacheEntry? GetCachedWorkpackData(Guid catalogId)
    {
        lock (_cacheLock)
        {
            if (_workpackCache.TryGetValue(catalogId, out var value))
            {
                // Cache expires after 5 minutes
                var isExpired = DateTime.UtcNow - value.CachedAt >= TimeSpan.FromMinutes(5);
                if (!isExpired)
                {
                    return value;
                }

                // An expired entry is dropped on read, so it can't be returned again before the
                // timer sweep.
                _workpackCache.Remove(catalogId);
            }
            return null;
        }
    }

    public void ClearExpiredCache()
    {
        lock (_cacheLock)
        {
            // An entry exactly five minutes old is kept by this sweep, because it uses a strict
            // greater-than. GetCachedWorkpackData already treats that entry as expired and removes
            // it on read.
            var expiredKeys = _workpackCache
                .Where(kvp => DateTime.UtcNow - kvp.Value.CachedAt > TimeSpan.FromMinutes(5))
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var key in expiredKeys)
            {
                _workpackCache.Remove(key);
            }
        }
    }

    public void ClearWorkpackCache()
    {
        lock (_cacheLock)
        {
            _workpackCache.Clear();
        }
    }

    public void InvalidateWorkpackCache(Guid catalogId)
    {
        lock (_cacheLock)
        {
            _workpackCache.Remove(catalogId);
        }
    }

    /// <summary>
    /// Get cache statistics for debugging/monitoring purposes
    /// </summary>
    public (int TotalEntries, DateTime? OldestEntry, DateTime? NewestEntry) GetCacheStats()
    {
        lock (_cacheLock)
        {
            // An empty cache returns zero and null dates, because Min and Max throw on an empty
            // sequence.
            if (_workpackCache.Count == 0)
            {
                return (0, null, null);
            }

            var oldest = _workpackCache.Values.Min(v => v.CachedAt);
            var newest = _workpackCache.Values.Max(v => v.CachedAt);
            return (_workpackCache.Count, oldest, newest);
        }
    }
}
