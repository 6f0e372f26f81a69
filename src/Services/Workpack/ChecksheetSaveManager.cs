using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Inspection.Manager.Models.Workpack.Misc;
using Microsoft.EntityFrameworkCore;
using System;

namespace LorraTix.Services.Workpack
{
    /// <summary>
    /// Handles all save operations, auto-save functionality, and save state management for checksheets.
    /// </summary>
    public class ChecksheetSaveManager : IDisposable
    {
        private readonly ChecksheetStateManager _stateManager;
        private readonly SaveCompletionNotifier _saveNotifier;
        private readonly ChecksheetSyncManager _syncManager;
        private CancellationTokenSource? _cancellationTokenSource;
        private bool _disposed = false;

        /// <summary>
        /// Gets whether auto-save is currently running.
        /// </summary>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Initializes a new instance of the ChecksheetSaveManager.
        /// </summary>
        /// <param name="stateManager">The state manager for accessing database context</param>
        /// <param name="saveNotifier">The save completion notifier</param>
        /// <param name="syncManager">The sync manager for semaphore access</param>
        public ChecksheetSaveManager(
            ChecksheetStateManager stateManager,
            SaveCompletionNotifier saveNotifier,
            ChecksheetSyncManager syncManager)
        {
            _stateManager = stateManager;
            _saveNotifier = saveNotifier;
            _syncManager = syncManager;
        }

        /// <summary>
        /// Saves the checksheet to the database with proper concurrency handling and change detection.
        /// </summary>
        /// <param name="checksheet">The checksheet to save</param>
        public async Task SaveAsync(Checksheet checksheet)
        {
            // Throttle concurrent saves using the sync manager
            await _syncManager.SaveSemaphore.WaitAsync();
            
            try
            {
                // The context is shared through the state manager, so the semaphore is what keeps
                // two saves from using it at once. Read inside the try: a disposed state manager
                // throws here, and the semaphore must still be released.
                var db = _stateManager.Context;
                // Normalize associated devices before saving
                ChecksheetAuditorService.NormalizeAssociatedDevices(checksheet, db);
                // The change tracker must see the normalized devices before they are inspected
                // below.
                db.ChangeTracker.DetectChanges();
                
                // Fix associated device states
                FixAssociatedDeviceStates(db);

                // Finish if no changes found
                if (!db.ChangeTracker.HasChanges()) return;

                _saveNotifier.NotifySaveStarted();

                // Update checksheet status if user made changes
                if (HasUserEdits(db))
                {
                    // The status change is made before SaveChangesAsync so it is written in the
                    // same save.
                    UpdateChecksheetStatus(checksheet);
                }

                // Save to database
                await db.SaveChangesAsync();
            }
            catch
            {
                // A failed save still ends the started one, so its waiters go on.
                _saveNotifier.NotifySaveCompleted(false);
                throw;
            }
            finally
            {
                // Release the semaphore
                _syncManager.SaveSemaphore.Release();
            }
            
            // This is reached only when SaveChangesAsync succeeds; an exception is signalled as a
            // failed save in the catch above.
            _saveNotifier.NotifySaveCompleted(true);
        }

        /// <summary>
        /// Updates the checksheet status based on changes made.
        /// </summary>
        /// <param name="checksheet">The checksheet to update</param>
        private static void UpdateChecksheetStatus(Checksheet checksheet)
        {
            // Only CRIT moves to InProgress; every other status is left as it is.
            if (checksheet.Status == ChecksheetStatus.CRIT)
            {
                checksheet.Status = ChecksheetStatus.InProgress;
            }
        }

        /// <summary>
        /// Checks if there are meaningful user edits that should trigger status changes.
        /// </summary>
        /// <param name="db">The database context</param>
        /// <returns>True if there are user edits</returns>
        private static bool HasUserEdits(InspectionContext db)
        {
            // Check if there are changes to either DataField (edits) or Checksheet Grade
            bool checkItemModified = db.ChangeTracker.Entries<DataField>()
                .Any(e => e.State == EntityState.Modified &&
                    (e.Property("Value").IsModified ||
                     e.Property("Comment").IsModified ||
                     e.Property("DropdownValue").IsModified));

            // Changes to other Checksheet properties, Status included, do not count as user edits.
            bool checksheetModified = db.ChangeTracker.Entries<Checksheet>()
                .Any(e => e.State == EntityState.Modified && e.Property("Grade").IsModified);
                        
            // Only device additions and removals count. This runs after FixAssociatedDeviceStates,
            // so devices reset to Unchanged are excluded.
            bool associatedDeviceModified = db.ChangeTracker.Entries<AssociatedDevice>()
                .Any(e => e.State == EntityState.Added || e.State == EntityState.Deleted);

            return checkItemModified || checksheetModified || associatedDeviceModified;
        }

        /// <summary>
        /// Fixes associated device states to avoid COUNTERS conflicts in the database.
        /// </summary>
        /// <param name="db">The database context</param>
        private static void FixAssociatedDeviceStates(InspectionContext db)
        {
            foreach (var entry in db.ChangeTracker.Entries<AssociatedDevice>().Where(e => e.State == EntityState.Added))
            {
                // The match is on Certificate plus CatalogId. AsNoTracking keeps the lookup from
                // attaching a second instance of the same row.
                if (db.AssociatedDevices.AsNoTracking().Any(a => a.Certificate == entry.Entity.Certificate && a.CatalogId == entry.Entity.CatalogId))
                {
                    // If already present in database, mark as unchanged
                    entry.State = EntityState.Unchanged;
                }
            }
        }

        /// <summary>
        /// Starts auto-save with the specified interval.
        /// </summary>
        /// <param name="saveAction">The action to perform when auto-saving</param>
        /// <param name="interval">The interval between auto-save operations</param>
        /// <returns>Task representing the auto-save operation</returns>
        public async Task StartAutoSaveAsync(Func<Task> saveAction, TimeSpan interval)
        {
            _cancellationTokenSource = new CancellationTokenSource();
            var token = _cancellationTokenSource.Token;
            IsRunning = true;
            
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // The first save happens only after one full interval. Cancelling during the
                    // wait throws and ends the loop.
                    await Task.Delay(interval, token);
                    
                    // This covers a cancellation that arrives just as the delay completes.
                    if (!token.IsCancellationRequested)
                    {
                        // Saves never overlap, because the next delay starts after this one
                        // finishes; the period is the interval plus the save time. An exception
                        // other than cancellation ends the loop and propagates.
                        await saveAction();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when cancellation token is triggered
            }
            finally
            {
                IsRunning = false;
            }
        }

        /// <summary>
        /// Stops the auto-save operation.
        /// </summary>
        public void StopAutoSave()
        {
            // Cancel must come before Dispose; the loop holds the token, which stays cancelled
            // after the source is disposed.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
            // The flag drops immediately, while the loop may still be unwinding.
            IsRunning = false;
        }

        /// <summary>
        /// Disposes the save manager and releases resources.
        /// </summary>
        public void Dispose()
        {
            // A second Dispose does nothing.
            if (!_disposed)
            {
                StopAutoSave();
                _disposed = true;
            }
        }
    }
}
