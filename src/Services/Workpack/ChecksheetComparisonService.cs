using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Inspection.Manager.Models.Workpack.Misc;
using LorraTix.Models.Inspections;

namespace LorraTix.Services.Workpack
{
    /// <summary>
    /// Handles comparison operations between two inspection catalogs.
    /// Manages the comparison logic for checksheets and data fields across catalogs.
    /// </summary>
    public class ChecksheetComparisonService
    {
        /// <summary>
        /// Compares two catalogs and generates a list of resolve options for differences.
        /// </summary>
        /// <param name="catalog1">The first catalog to compare</param>
        /// <param name="catalog2">The second catalog to compare</param>
        /// <param name="equivalenceMap">Dossier equivalence map for cross-company comparisons</param>
        /// <returns>List of resolve options representing differences between catalogs</returns>
        public List<ChecksheetResolveOption> CompareCatalogs(Catalog catalog1, Catalog catalog2, DossierEquivalenceMap equivalenceMap, IProgress<string> progress)
        {
            var resolveOptions = new List<ChecksheetResolveOption>();
            int checksheetIndex = 0;
            
            // Compare checksheets in catalog1 with catalog2
            foreach (var checksheet1 in catalog1.Checksheets)
            {
                // Update progress for each checksheet comparison
                progress.Report($"Comparing checksheet {++checksheetIndex}/{catalog1.Checksheets.Count}...");
                
                // Only the first match in catalog2 is used; further sheets with the same key are
                // never paired here.
                var checksheet2 = FindMatchingChecksheet(checksheet1, catalog2, equivalenceMap);
                
                if (checksheet2 == null)
                {
                    // Checksheet doesn't exist in catalog2
                    resolveOptions.Add(CreateResolveOptionForMissing(checksheet1));
                    // A sheet missing from catalog2 is auto-resolved and skips the status and
                    // field checks.
                    continue;
                }

                // Check if the status of the checksheets are different
                // If the status is missing in one of the checksheets, auto resolve it
                var dropResolution = TryAutoResolveByStatus(checksheet1, checksheet2);
                // A status-based resolution replaces the field comparison, so no Differences are
                // recorded for that pair.
                if (dropResolution != null)
                {
                    resolveOptions.Add(dropResolution);
                    continue;
                }

                // Compare data fields
                var fields1 = FlattenDataFields(checksheet1);
                var fields2 = FlattenDataFields(checksheet2);
                var differences = CompareDataFields(fields1, fields2);

                // Matched pairs are left NotResolved on both sides for the user to decide, even
                // when Differences is empty.
                resolveOptions.Add(new ChecksheetResolveOption
                {
                    Checksheet1Id = checksheet1.Id,
                    Checksheet1 = checksheet1,
                    Checksheet1ResolveAction = ResolveAction.NotResolved,
                    Checksheet2Id = checksheet2.Id,
                    Checksheet2 = checksheet2,
                    Checksheet2ResolveAction = ResolveAction.NotResolved,
                    Differences = differences
                });
            }

            // Add checksheets that exist only in catalog2
            resolveOptions.AddRange(FindChecksheetsOnlyInCatalog2(catalog1, catalog2, equivalenceMap));

            return resolveOptions;
        }

        /// <summary>
        /// Finds a matching checksheet in the target catalog using BlankCsId or DossierId matching.
        /// </summary>
        private static Checksheet? FindMatchingChecksheet(Checksheet checksheet1, Catalog catalog2, DossierEquivalenceMap equivalenceMap)
        {
            // Try to match by BlankCsId first for blank checksheets
            if (checksheet1.DossierId == 0)
            {
                // Blank sheets (DossierId 0) pair only with blank sheets by BlankCsId, never through
                // the equivalence map.
                return catalog2.Checksheets.FirstOrDefault(cs => cs.DossierId == 0 && cs.BlankCsId == checksheet1.BlankCsId);
            }

            // Try to match by DossierId
            return catalog2.Checksheets.FirstOrDefault(cs => cs.DossierId == checksheet1.DossierId)
                ?? catalog2.Checksheets.FirstOrDefault(cs => cs.DossierId != 0 && equivalenceMap.AreSameDossier(cs.DossierId, checksheet1.DossierId));
        }

        /// <summary>
        /// Creates a resolve option for a checksheet that doesn't exist in the target catalog.
        /// </summary>
        private static ChecksheetResolveOption CreateResolveOptionForMissing(Checksheet checksheet1)
        {
            return new ChecksheetResolveOption
            {
                Checksheet1Id = checksheet1.Id,
                Checksheet1 = checksheet1,
                Checksheet1ResolveAction = ResolveAction.Unchanged, 
                Checksheet2Id = Guid.Empty,
                Checksheet2 = null,
                Checksheet2ResolveAction = ResolveAction.Remove,
                IsAuto = true
            };
        }

        /// <summary>
        /// Attempts to auto-resolve checksheets based on their status (CRIT missing or empty).
        /// </summary>
        private static ChecksheetResolveOption? TryAutoResolveByStatus(Checksheet checksheet1, Checksheet checksheet2)
        {
            // Rule: a CRIT sheet is removed when its counterpart is not CRIT.
            if (checksheet1.Status == ChecksheetStatus.CRIT && checksheet2.Status != ChecksheetStatus.CRIT)
            {
                return new ChecksheetResolveOption
                {
                    Checksheet1Id = checksheet1.Id,
                    Checksheet1 = checksheet1,
                    Checksheet1ResolveAction = ResolveAction.Remove,
                    Checksheet2Id = checksheet2.Id,
                    Checksheet2 = checksheet2,
                    Checksheet2ResolveAction = ResolveAction.Unchanged,
                    IsAuto = true
                };
            }

            if (checksheet2.Status == ChecksheetStatus.CRIT && checksheet1.Status != ChecksheetStatus.CRIT)
            {
                return new ChecksheetResolveOption
                {
                    Checksheet1Id = checksheet1.Id,
                    Checksheet1 = checksheet1,
                    Checksheet1ResolveAction = ResolveAction.Unchanged,
                    Checksheet2Id = checksheet2.Id,
                    Checksheet2 = checksheet2,
                    Checksheet2ResolveAction = ResolveAction.Remove,
                    IsAuto = true
                };
            }

            // When both are CRIT, catalog1's sheet is kept and catalog2's is removed.
            if (checksheet1.Status == ChecksheetStatus.CRIT && checksheet2.Status == ChecksheetStatus.CRIT)
            {
                return new ChecksheetResolveOption
                {
                    Checksheet1Id = checksheet1.Id,
                    Checksheet1 = checksheet1,
                    Checksheet1ResolveAction = ResolveAction.Unchanged,
                    Checksheet2Id = checksheet2.Id,
                    Checksheet2 = checksheet2,
                    Checksheet2ResolveAction = ResolveAction.Remove,
                    IsAuto = true
                };
            }

            return null;
        }

        /// <summary>
        /// Finds checksheets that exist only in catalog2 and creates resolve options for them.
        /// </summary>
        private static IEnumerable<ChecksheetResolveOption> FindChecksheetsOnlyInCatalog2(Catalog catalog1, Catalog catalog2, DossierEquivalenceMap equivalenceMap)
        {
            // The existence test uses the same keys as FindMatchingChecksheet from catalog2's
            // side, so pairs already produced in the main loop are not reported again. The query
            // is lazy and runs when AddRange enumerates it.
            return from checksheet2 in catalog2.Checksheets
                   // Additional path for blank checksheets to undercover checksheets that do not exist in any of the catalogs
                   let exists = checksheet2.DossierId == 0
                        ? catalog1.Checksheets.Any(cs => cs.DossierId == 0 && cs.BlankCsId == checksheet2.BlankCsId)
                        : catalog1.Checksheets.Any(cs => cs.DossierId == checksheet2.DossierId || (cs.DossierId != 0 && equivalenceMap.AreSameDossier(cs.DossierId, checksheet2.DossierId)))
                   where !exists
                   select new ChecksheetResolveOption
                   {
                       Checksheet1Id = Guid.Empty,
                       Checksheet1 = null, // Not present in catalog1
                       Checksheet1ResolveAction = ResolveAction.Remove,
                       Checksheet2Id = checksheet2.Id,
                       Checksheet2 = checksheet2,
                       Checksheet2ResolveAction = ResolveAction.Unchanged,
                       IsAuto = true
                   };
        }

        /// <summary>
        /// Flattens all data fields from checksheet and its sections.
        /// </summary>
        private static List<DataField> FlattenDataFields(Checksheet checksheet)
        {
            var fields = new List<DataField>();
            fields.AddRange(FlattenChecksheetSections(checksheet.Sections));
            return fields;
        }

        /// <summary>
        /// Recursively flattens fields from checksheet sections.
        /// </summary>
        private static List<DataField> FlattenChecksheetSections(List<ChecksheetSection> sections)
        {
            var fields = new List<DataField>();
            foreach (var section in sections)
            {
                fields.AddRange(section.Fields);
                if (section.Sections != null)
                {
                    fields.AddRange(FlattenChecksheetSections(section.Sections));
                }
            }
            return fields;
        }

        /// <summary>
        /// Compares two lists of data fields and returns the differences.
        /// </summary>
        private static List<DataField> CompareDataFields(List<DataField> fields1, List<DataField> fields2)
        {
            // Only fields from fields1 are reported. A field with no counterpart in fields2, or
            // one found only in fields2, is never a difference.
            var differences = new List<DataField>();
            
            foreach (var field1 in fields1)
            {
                DataField? field2;
                
                // The "checkItem" test is an exact, case-sensitive string comparison.
                if (field1.InputType == "checkItem")
                {
                    // For checkItems, match by ItemNo
                    field2 = fields2.FirstOrDefault(f => f.ItemNo == field1.ItemNo);
                    
                    // Include checkItem if any relevant property has changed
                    if (field2 != null && (field1.Value != field2.Value ||
                                           field1.Comment != field2.Comment ||
                                           field1.DropdownValue != field2.DropdownValue))
                    {
                        differences.Add(field1);
                    }
                }
                else
                {
                    // For regular fields, match by FieldName
                    field2 = fields2.FirstOrDefault(f => f.FieldName == field1.FieldName);
                    
                    // Include field if Value has changed
                    if (field2 != null && field1.Value != field2.Value)
                    {
                        differences.Add(field1);
                    }
                }
            }

            return differences;
        }
    }
}
