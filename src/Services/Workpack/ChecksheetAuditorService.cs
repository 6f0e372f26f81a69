using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Inspection.Manager.Models.Workpack.Misc;
using LorraTix.Inspection.Manager.Data;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace LorraTix.Services.Workpack
{
    /// <summary>
    /// Each public operation works on the state manager's shared context and ends with a single
    /// save through the save manager.
    /// </summary>
    public class ChecksheetAuditorService
    {
        private ChecksheetStateManager _stateManager;
        private ChecksheetSaveManager _saveManager;

        private const string DefaultRevision = "inspector";

        public ChecksheetAuditorService(ChecksheetStateManager stateManager, ChecksheetSaveManager saveManager)
        {
            _stateManager = stateManager;
            _saveManager = saveManager;
        }

        /// <summary>
        /// Syncs every AssociatedDevice reference in the checksheet against the change tracker and
        /// the database so EF Core's graph sync sees DB-resolved instances (preventing cloned references
        /// from being re-inserted when the checksheet is saved). Matched-by-DB devices are skipped during
        /// attach because EF sync would otherwise throw "another entity with the same key is already
        /// being tracked" + "the reference identity is already in use". Shared between sign and unsign.
        /// </summary>
        internal static void NormalizeAssociatedDevices(Checksheet checksheet, InspectionContext db)
        {
            if (checksheet.AssociatedDevices == null || checksheet.AssociatedDevices.Count == 0) return;

            bool originalAutoDetect = db.ChangeTracker.AutoDetectChangesEnabled;
            // ChangeTracker.Entries runs DetectChanges on every call while auto-detect is on. The
            // loop queries it once per device, so detection is switched off for the loop and
            // restored in the finally block even if a lookup throws.
            db.ChangeTracker.AutoDetectChangesEnabled = false;
            try
            {
                for (int i = 0; i < checksheet.AssociatedDevices.Count; i++)
                {
                    var device = checksheet.AssociatedDevices[i];
                    if (device == null) continue;

                    // If the tracker already has an entity with this PK, reconcile the reference.
                    var trackedEntry = db.ChangeTracker.Entries<AssociatedDevice>()
                        .FirstOrDefault(e => e.Entity.Certificate == device.Certificate && e.Entity.CatalogId == device.CatalogId);

                    if (trackedEntry != null && !ReferenceEquals(trackedEntry.Entity, device))
                    {
                        // The list slot now points at the tracked instance, so any values set on
                        // the replaced object are not carried over.
                        checksheet.AssociatedDevices[i] = trackedEntry.Entity;
                        continue;
                    }

                    // Not tracked — check the DB.
                    AssociatedDevice? dbDevice = db.AssociatedDevices.Find(device.Certificate, device.CatalogId);
                    if (dbDevice != null && !ReferenceEquals(dbDevice, device))
                    {
                        checksheet.AssociatedDevices[i] = dbDevice;
                        continue;
                    }

                    // Still untracked — attach only if EF is genuinely unaware of this entity.
                    if (db.Entry(device).State == EntityState.Detached)
                    {
                        db.Attach(device);
                        // Align the state so a later AttachRange treats this as Unchanged (defensive safety net).
                        db.Entry(device).State = EntityState.Unchanged;
                    }
                }
            }
            finally
            {
                db.ChangeTracker.AutoDetectChangesEnabled = originalAutoDetect;
            }
        }

        /// <summary>
        /// Signs a checksheet by rotating its status upward, saving associated devices, updating historical data, and
        /// adding an inspector signature.
        /// </summary>
        /// <remarks>Moves the checksheet to the next status in the sequence and records the current state for
        /// audit purposes. Associated devices are saved, and the signature section is updated with the provided inspector's
        /// information.</remarks>
        /// <param name="checksheet">The checksheet data to be signed. Represents the current state of the checksheet, including its status and
        /// associated devices.</param>
        /// <param name="inspector">The inspector performing the signature operation. Used to record the inspector's name and signature in the
        /// checksheet.</param>
        public async Task SignChecksheetAsync(Checksheet checksheet, Inspector inspector)
        {
            var db = _stateManager.Context;

            NormalizeAssociatedDevices(checksheet, db);

            // Update traverses the whole graph, so it must run after normalization has swapped in
            // the resolved device instances.
            db.Update(checksheet);

            // snapshot current device list for this review and rotate status
            var revisionKey = GetCurrentRevision(checksheet);
            // Only certificates are stored, so ResetFormAsync keeps every current device whose
            // certificate is listed, whatever its CatalogId.
            checksheet.AssociatedDevicesHistory[revisionKey] = checksheet.AssociatedDevices.Select(d => d.Certificate).ToList();
            checksheet.Sections.ForEach((sec) =>
            {
                CreateRevision(sec, revisionKey, db);
            });

            checksheet.Status = checksheet.Status.RotateComplete();

            AddSignature(checksheet, inspector);
            ChecksheetSection? reviewSection = checksheet.Sections.FirstOrDefault(section => section.Name == "Review");
            if (reviewSection != null)
            {
                // Existing review fields are locked and renamed by position: index 0 is the
                // reviewer comment, 1 the approver comment, and any later field a generic review
                // comment.
                for (int i = 0; i < reviewSection.Fields.Count; i++)
                {
                    DataField? dataField = reviewSection.Fields[i];
                    dataField.Editable = false;
                    dataField.Name = i switch
                    {
                        0 => "Reviewer Comment",
                        1 => "Approver Comment",
                        _ => "Review Comment",
                    };
                }
            }
            checksheet.IsLocked = true;
            await _saveManager.SaveAsync(checksheet);
        }

        /// <summary>
        /// Removes the current revision from the checksheet and updates its status, clearing the inspector signature if
        /// present. This is normally only used if backup is not supported by the database.
        /// </summary>
        /// <remarks>The latest review comment is unlocked and the last inspector signature in the signature
        /// section is cleared. The method saves the updated checksheet to persist all changes.</remarks>
        /// <param name="checksheet">The checksheet to process. The checksheet's status is determined and updated based on its current state.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the updated checksheet status.</returns>
        public async Task<ChecksheetStatus> UnsignChecksheetAsync(Checksheet checksheet)
        {
            var context = _stateManager.Context;

            NormalizeAssociatedDevices(checksheet, context);

            context.Update(checksheet);

            // This key must be read before ClearSignature runs. The key is the last filled
            // signature, so once that signature is emptied, the lookup would return the one before
            // it and the wrong revision would be removed.
            string revisionKey = GetPreviousRevision(checksheet);
            // Unsign drops the device snapshot but leaves the current device list as it is.
            // ResetFormAsync is the method that filters the list back.
            checksheet.AssociatedDevicesHistory.Remove(revisionKey);
            // This recomputes the same previous-revision key, so it also has to run before
            // ClearSignature.
            RemoveChecksheetRevision(checksheet);

            // "Latest" means last in list order, not highest ItemNo.
            UnlockLatestReviewComment(checksheet);
            ClearSignature(checksheet);

            checksheet.Status = checksheet.Status.RotateReverse();

            // Unsign leaves the sheet unlocked, while reset locks it again.
            checksheet.IsLocked = false;
            await _saveManager.SaveAsync(checksheet);
            return checksheet.Status;
        }

        /// <summary>
        /// Restores the form to the specified revision, reverting all fields to the values recorded for that revision and removing
        /// the latest review comment.
        /// This is normally only used if the database does not support backup.
        /// </summary>
        /// <remarks>This method updates the form to the previous revision. Fields belonging to that revision are
        /// restored, fields added after it are removed, and the latest review comment is removed.</remarks>
        /// <param name="checksheet">The checksheet whose form is to be reset to the previous revision.</param>
        /// <returns>The task result contains the updated <see cref="ChecksheetStatus"/> of the checksheet after the reset
        /// operation.</returns>
        public async Task<ChecksheetStatus> ResetFormAsync(Checksheet checksheet)
        {
            var context = _stateManager.Context;

            NormalizeAssociatedDevices(checksheet, context);

            context.Update(checksheet);

            string revisionKey = GetPreviousRevision(checksheet);
            // Without a snapshot for this key, the device list is left unchanged.
            if (checksheet.AssociatedDevicesHistory.TryGetValue(revisionKey, out var historicDevices))
            {
                checksheet.AssociatedDevices = [.. checksheet.AssociatedDevices.Where(d => historicDevices.Contains(d.Certificate))];
            }

            checksheet.Sections.ForEach(section =>
            {
                ResetForm(section, revisionKey);
            });

            // Only the last review comment field is removed; the section itself remains.
            RemoveReviewSection(checksheet);

            checksheet.Status = checksheet.Status.RotateReverse();
            checksheet.IsLocked = true;
            await _saveManager.SaveAsync(checksheet);

            return checksheet.Status;
        }

        private void RemoveChecksheetRevision(Checksheet checksheet)
        {
            string revisionKey = GetPreviousRevision(checksheet);
            checksheet.Sections.ForEach(section =>
            {
                RemoveRevision(section, revisionKey, _stateManager.Context);
            });
        }

        private static void ClearSignature(Checksheet data)
        {
            // The highest-ItemNo filled signature is cleared. This is a no-op when the Sign-Off
            // section is missing or no signature is filled.
            DataField? signature = data.Sections
                .FirstOrDefault(section => section.Name == "Sign-Off")?
                .Fields.OrderBy(field => field.ItemNo)
                .LastOrDefault(field => !string.IsNullOrEmpty(field.Value));

            if (signature == null) return;
            signature.Value = string.Empty;
            signature.Description = string.Empty;
        }

        private static void AddSignature(Checksheet data, Inspector inspector)
        {
            // This throws if there is no Sign-Off section or no empty signature field left.
            // GetCurrentRevision falls back to DefaultRevision in that case, but signing still
            // fails here.
            var inspectorSignature = data.Sections.First(section => section.Name == "Sign-Off").Fields.OrderBy(field => field.ItemNo).First(item => string.IsNullOrEmpty(item.Value));
            inspectorSignature.Value = inspector.Signature;
            inspectorSignature.Description = inspector.Name;
            inspectorSignature.LastUpdate = DateTime.UtcNow;
        }

        /// <summary>
        /// Creates the review section if it doesn't exist. Adds a comment field to review
        /// </summary>
        public async Task CreateReviewSectionAsync(Checksheet checksheet)
        {
            var db = _stateManager.Context;

            // The sheet is unlocked and saved even when no field is added.
            checksheet.IsLocked = false;

            // Ensure we have a review section
            var reviewSection = GetReviewSection(checksheet);
            if (reviewSection == null)
            {
                reviewSection = new ChecksheetSection
                {
                    // We can assume a review section is named review
                    Name = "Review",
                    ItemNo = checksheet.Sections.Where(section => section.ItemNo < 999).Max(section => section.ItemNo) + 1,
                    Fields = []
                };
                checksheet.Sections.Add(reviewSection);
            }

            if (reviewSection.Fields.Count > 0)
            {
                for (int i = 0; i < reviewSection.Fields.Count; i++)
                {
                    reviewSection.Fields[i].Editable = false;
                    reviewSection.Fields[i].Name = i switch
                    {
                        0 => "Reviewer Comment",
                        1 => "Approver Comment",
                        _ => "Review Comment",
                    };
                }
            }

            // A field is added only when the comment count matches the status: none at Completed,
            // one at ReviewCompleted. Repeated calls therefore save without adding a duplicate
            // comment or rotating the status again.
            bool shouldAddField = (checksheet.Status == ChecksheetStatus.Completed && reviewSection.Fields.Count == 0)
                || (checksheet.Status == ChecksheetStatus.ReviewCompleted && reviewSection.Fields.Count == 1);

            if (shouldAddField)
            {
                // If this is the first review after completion, the comment is for the report writer.
                // if not, it's for the lead inspector
                string fieldName = checksheet.Status switch
                {
                    ChecksheetStatus.Completed => "Reviewer Comment",
                    ChecksheetStatus.ReviewCompleted => "Approver Comment",
                    _ => "Review Comment"
                };

                // Numbering is 1-based, so the first comment is review_1 with ItemNo 1.
                int fieldNumber = reviewSection.Fields.Count + 1;

                reviewSection.Fields.Add(new DataField
                {
                    InputType = "review",
                    FieldName = $"review_{fieldNumber}",
                    Name = fieldName,
                    Value = string.Empty,
                    ItemNo = fieldNumber,
                    Editable = true
                });

                // The status advances only when a comment field was added.
                checksheet.Status = checksheet.Status.Rotate();
                await _saveManager.SaveAsync(checksheet);
            }
            else
            {
                await _saveManager.SaveAsync(checksheet);
            }
        }

        private static string GetCurrentRevision(Checksheet checksheet)
        {
            DataField? signature = checksheet.Sections
                .FirstOrDefault(section => section.Name == "Sign-Off")?
                .Fields.OrderBy(field => field.ItemNo)
                .FirstOrDefault(signature => string.IsNullOrEmpty(signature.Value));
            // DefaultRevision is returned when there is no Sign-Off section or every signature is
            // already filled.
            return signature?.FieldName ?? DefaultRevision;
        }

        /// <summary>
        /// Gets the key of the previous checksheet revision.
        /// </summary>
        /// <remarks>This method inspects the "Sign-Off" section of the checksheet to find the most recent
        /// populated signature and extracts its field name to identify the prior revision.</remarks>
        /// <param name="checksheet">The checksheet to examine for prior revision information.</param>
        /// <returns>Key of the last populated revision, or the default revision if there are no populated signatures, the
        /// last one has no field name, or the sign-off section is missing.</returns>
        private static string GetPreviousRevision(Checksheet checksheet)
        {
            ChecksheetSection? signOffSection = checksheet.Sections.FirstOrDefault(section => section.Name == "Sign-Off");
            if (signOffSection == null) return DefaultRevision;

            List<DataField> filledSignatures = [.. signOffSection.Fields
                .OrderBy(field => field.ItemNo)
                .Where(signature => !string.IsNullOrEmpty(signature.Value))];

            // DefaultRevision is returned when no signature is filled, or when the last filled one
            // has no field name.
            if (!filledSignatures.Any()) return DefaultRevision;

            DataField last = filledSignatures.Last();

            if (string.IsNullOrEmpty(last.FieldName)) return DefaultRevision;

            return last.FieldName;
        }

        public void RemoveReviewSection(Checksheet checksheet)
        {
            var reviewSection = GetReviewSection(checksheet);
            if (reviewSection == null || reviewSection.Fields.Count == 0) return;

            reviewSection.Fields.Remove(reviewSection.Fields.Last());
        }

        private void UnlockLatestReviewComment(Checksheet checksheet)
        {
            var reviewSection = GetReviewSection(checksheet);
            if (reviewSection == null || reviewSection.Fields.Count == 0) return;

            // Get latest review comment
            reviewSection.Fields.Last().Editable = true;
        }

        private static ChecksheetSection? GetReviewSection(Checksheet checksheet)
        {
            return checksheet.Sections.FirstOrDefault(section => section.Name == "Review");
        }

        private static void CreateRevision(ChecksheetSection section, string signOffName, InspectionContext db)
        {
            // Only additional sections record which field ids existed, since only their fields can
            // be added or removed later. The dictionary is marked modified for the same reason as
            // the field histories.
            if (section.IsAdditional)
            {
                section.FieldsHistory[signOffName] = [.. section.Fields.Select(f => f.Id)];
                db.Entry(section).Property(s => s.FieldsHistory).IsModified = true;
            }

            foreach (var field in section.Fields.Where(field => !InputType.NoHistoryTypes.Contains(field.InputType)))
            {
                // Indexer assignment overwrites an existing snapshot under the same key.
                field.ValueHistory[signOffName] = field.Value;
                field.CommentHistory[signOffName] = field.Comment;
                field.DropdownValueHistory[signOffName] = field.DropdownValue;
                MarkFieldHistoriesModified(field, db);
            }

            // Nested sections are recursed into, and a null child list is skipped.
            section.Sections?.ForEach((sec) =>
            {
                CreateRevision(sec, signOffName, db);
            });
        }

        private static void RemoveRevision(ChecksheetSection section, string revisionKey, InspectionContext db)
        {
            if (section.IsAdditional)
            {
                section.FieldsHistory.Remove(revisionKey);
                db.Entry(section).Property(s => s.FieldsHistory).IsModified = true;
            }

            foreach (var field in section.Fields.Where(field => !InputType.NoHistoryTypes.Contains(field.InputType)))
            {
                field.ValueHistory.Remove(revisionKey);
                field.CommentHistory.Remove(revisionKey);
                field.DropdownValueHistory.Remove(revisionKey);
                MarkFieldHistoriesModified(field, db);
            }

            section.Sections?.ForEach((sec) =>
            {
                RemoveRevision(sec, revisionKey, db);
            });
        }

        // EF can't auto-detect dictionary changes, so the History dictionaries won't be persisted.
        // Mark them modified explicitly so the updated values actually hit the DB.
        private static void MarkFieldHistoriesModified(DataField field, InspectionContext db)
        {
            db.Entry(field).Property(f => f.ValueHistory).IsModified = true;
            db.Entry(field).Property(f => f.CommentHistory).IsModified = true;
            db.Entry(field).Property(f => f.DropdownValueHistory).IsModified = true;
        }

        private static void ResetForm(ChecksheetSection section, string revisionKey)
        {
            if (section.IsAdditional && section.FieldsHistory.TryGetValue(revisionKey, out List<Guid>? historicFieldIds))
            {
                // The fields to drop are collected up front and removed only after the loop.
                // Removing them while section.Fields is being enumerated would throw.
                List<DataField> fieldToRemove = [.. section.Fields.Where(field => !historicFieldIds.Contains(field.Id))];

                // Keys are ordered by string comparison, not by number, so "a_10" sorts before
                // "a_2".
                List<string> revisionKeys = [.. section.FieldsHistory.Keys.Where(k => string.Compare(k, revisionKey) <= 0).OrderBy(k => k)];

                foreach (DataField field in section.Fields.Where(f => historicFieldIds.Contains(f.Id)))
                {
                    bool shouldHide = false;
                    // Find the most recent revision that contains this field
                    foreach (string? rKey in revisionKeys.AsEnumerable().Reverse())
                    {
                        if (section.FieldsHistory[rKey].Contains(field.Id))
                        {
                            // The field is hidden in the most recent history; a field whose input
                            // type keeps no history is never snapshotted, so it stays visible
                            shouldHide = !InputType.NoHistoryTypes.Contains(field.InputType) && !field.ValueHistory.ContainsKey(rKey);
                            break;
                        }
                    }

                    field.IsHidden = shouldHide;
                }

                fieldToRemove.ForEach(field => section.Fields.Remove(field));
            }

            // Values are restored only after stale fields are gone, and this applies to every
            // section, not only additional ones. Fields whose input type is in NoHistoryTypes are
            // never snapshotted, so they keep their current values.
            foreach (var field in section.Fields.Where(field => !InputType.NoHistoryTypes.Contains(field.InputType)))
            {
                if (field.ValueHistory.TryGetValue(revisionKey, out string? value))
                {
                    // A null snapshot is restored as an empty string.
                    field.Value = value ?? "";
                }

                if (field.CommentHistory.TryGetValue(revisionKey, out string? comment))
                {
                    field.Comment = comment ?? "";
                }

                if (field.DropdownValueHistory.TryGetValue(revisionKey, out string? dropdown))
                {
                    field.DropdownValue = dropdown ?? "";
                }
            }

            section.Sections?.ForEach((sec) =>
            {
                ResetForm(sec, revisionKey);
            });
        }
    }
}
