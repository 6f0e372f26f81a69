/*
 * Gives each instance its own EF context and caches loaded checksheets by id through weak
 * references, so the garbage collector can still reclaim a checksheet no caller holds. Every read
 * or write of that context and cache first takes the one-slot semaphore from the shared
 * ChecksheetSyncManager, so a load, detach, cleanup or flush never overlaps another. The
 * constructor registers the instance with AppSaveService and Dispose unregisters it.
 * LoadChecksheetAsync returns the cached object while it is alive and queries the database
 * otherwise; FlushChanges saves pending edits synchronously.
 */
using LorraTix.Data;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using Sentry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;


namespace LorraTix.Services.Workpack;

public class ChecksheetStateManager : IDisposable
{
    /// <summary>
    /// Entries whose target has been collected stay here until GetTrackedChecksheetInternal or
    /// CleanupExpiredReferencesAsync removes them.
    /// </summary>
    private readonly Dictionary<Guid, WeakReference<Checksheet>> _trackedChecksheets = new();
    private readonly InspectionContext _db;
    private readonly ChecksheetSyncManager _syncManager;
    private readonly SaveCompletionNotifier _saveNotifier;
    private readonly AppSaveService _appSaveService;
    private bool _disposed;

    public ChecksheetStateManager(
        IDbContextFactory<InspectionContext> dbFactory,
        ChecksheetSyncManager syncManager,
        SaveCompletionNotifier saveNotifier,
        AppSaveService appSaveService)
    {
        // The context is created once, owned by this instance and disposed only in Dispose.
        _db = dbFactory.CreateDbContext();
        _syncManager = syncManager;
        _saveNotifier = saveNotifier;
        _appSaveService = appSaveService;
        
        _appSaveService.Register(this);
    }

    public InspectionContext Context
    {
        get
        {
            // Unlike the other members, which return quietly after disposal, this getter throws.
            if (_disposed) throw new ObjectDisposedException(nameof(ChecksheetStateManager));
            return _db;
        }
    }

    public async Task WaitForPendingSaves(Guid checksheetId)
    {
        if (_disposed) return;

        try
        {
            // Waits on the notifier only when the checksheet is tracked; any exception is reported
            // to Sentry and swallowed, so the caller always resumes normally.
            var checksheet = await GetTrackedChecksheet(checksheetId);
            if (checksheet != null)
            {
                await _saveNotifier.SaveCompleted.Task;
            }
        }
        catch (Exception ex)
        {
            SentrySdk.CaptureException(ex);
        }
    }
    
    /// <summary>
    /// Callers must hold SaveSemaphore, because a plain Dictionary is not safe for concurrent
    /// changes and this method may remove an entry.
    /// </summary>
    private Checksheet? GetTrackedChecksheetInternal(Guid checksheetId)
    {
        if (_trackedChecksheets.TryGetValue(checksheetId, out var weakRef))
        {
            if (weakRef.TryGetTarget(out var checksheet))
            {
                return checksheet;
            }
            // A dead weak reference is dropped here so the next load queries the database again.
            _trackedChecksheets.Remove(checksheetId);
        }
        return null;
    }

    public async Task<Checksheet?> GetTrackedChecksheet(Guid checksheetId)
    {
        if (_disposed) return null;

        // Waits without blocking the calling thread, which a save or load holding the semaphore
        // may need in order to finish.
        await _syncManager.SaveSemaphore.WaitAsync();
        try
        {
            return GetTrackedChecksheetInternal(checksheetId);
        }
        finally
        {
            _syncManager.SaveSemaphore.Release();
        }
    }

    public async Task<Checksheet> LoadChecksheetAsync(Guid checksheetId)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(ChecksheetStateManager));

        await _syncManager.SaveSemaphore.WaitAsync();
        try
        {
            var existing = GetTrackedChecksheetInternal(checksheetId);
            if (existing != null)
                return existing;

            try
            {
                // FirstAsync throws when no checksheet has this id; the exception is sent to
                // Sentry and rethrown to the caller.
                var checksheet = await _db.Checksheets
                    .IncludeForms()
                    .Include(c => c.Catalog)
                    .Include(c => c.Documents)
                    .Include(c => c.Photos)
                    .FirstAsync(c => c.Id == checksheetId);

                // The indexer overwrites any stale entry left for the same id.
                _trackedChecksheets[checksheetId] = new WeakReference<Checksheet>(checksheet);
                return checksheet;
            }
            catch (Exception ex)
            {
                SentrySdk.CaptureException(ex);
                throw;
            }
        }
        finally
        {
            _syncManager.SaveSemaphore.Release();
        }
    }

    public async Task DetachChecksheetAsync(Checksheet checksheet)
    {
        if (_disposed) return;

        await _syncManager.SaveSemaphore.WaitAsync();
        try
        {
            if (_trackedChecksheets.ContainsKey(checksheet.Id))
                _trackedChecksheets.Remove(checksheet.Id);

            // Once detached, the context no longer tracks edits to this object, and a later
            // LoadChecksheetAsync queries a fresh instance.
            _db.Entry(checksheet).State = EntityState.Detached;
        }
        finally
        {
            _syncManager.SaveSemaphore.Release();
        }
    }

    public async Task CleanupExpiredReferencesAsync()
    {
        if (_disposed) return;

        await _syncManager.SaveSemaphore.WaitAsync();
        try
        {
            // The keys are copied into a list first because a Dictionary cannot be changed while
            // it is being enumerated.
            var expiredKeys = _trackedChecksheets
                .Where(kvp => !kvp.Value.TryGetTarget(out _))
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var key in expiredKeys)
                _trackedChecksheets.Remove(key);
        }
        finally
        {
            _syncManager.SaveSemaphore.Release();
        }
    }

    public void FlushChanges()
    {
        if (_disposed) return;
        
        // The save runs only when the semaphore was obtained within 5 seconds; otherwise a save or
        // load still holds the context. It is released only when acquired, because releasing an
        // unheld SemaphoreSlim(1,1) throws SemaphoreFullException.
        var acquired = _syncManager.SaveSemaphore.Wait(TimeSpan.FromSeconds(5));
        try
        {
            if (!acquired) return;
            _db.ChangeTracker.DetectChanges();
            // SaveChanges runs only when the change tracker holds pending edits.
            if (_db.ChangeTracker.HasChanges())
            {
                _db.SaveChanges();
            }
        }
        finally
        {
            if (acquired)
                _syncManager.SaveSemaphore.Release();
        }
    }

    public void Dispose()
    {
        // A second call returns at once, so Dispose can run more than once without harm.
        if (_disposed) return;
        
        _appSaveService.Unregister(this);
        
        _db?.Dispose();
        _trackedChecksheets.Clear();
        
        // The flag is set last; until then the other members still see the instance as live.
        _disposed = true;
    }
}
