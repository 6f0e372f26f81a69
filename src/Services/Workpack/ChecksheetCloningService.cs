using System.Text.Json;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Models.Inspections;

namespace LorraTix.Services.Workpack
{
    /// <summary>
    /// Handles checksheet cloning operations for inspection catalogs.
    /// Manages the creation of cloned checksheets with proper ID mapping and field copying.
    /// </summary>
    public class ChecksheetCloningService
    {
        /// <summary>
        /// Clones a checksheet, turning it into a blank checksheet when requested.
        /// </summary>
        /// <param name="originalChecksheet">The original checksheet to clone</param>
        /// <param name="resolveAction">The resolve action that determines whether the clone is made blank</param>
        /// <returns>A cloned checksheet</returns>
        public Checksheet CloneChecksheet(Checksheet originalChecksheet, ResolveAction resolveAction)
        {
            // Create a deep copy of the checksheet using serialization
            var clonedChecksheet = JsonSerializer.Deserialize<Checksheet>(
                JsonSerializer.Serialize(originalChecksheet)
            )!;

            // Any action other than MakeBlank returns an exact copy that keeps its Ids, DossierId
            // and BlankCsId.
            if (resolveAction != ResolveAction.MakeBlank)
            {
                return clonedChecksheet;
            }

            // DossierId 0 marks a blank sheet. The comparison service then matches it only by
            // BlankCsId and never by dossier.
            clonedChecksheet.DossierId = 0;
            // A fresh BlankCsId keeps the clone from pairing with the source's blank identity or
            // with any other blank sheet.
            clonedChecksheet.BlankCsId = Guid.NewGuid().ToString();
            var dataFields = FlattenDataFields(clonedChecksheet);
            foreach (var field in dataFields)
            {
                // An entered value is kept. An empty or whitespace value falls back to
                // InitialValue. For example, Value "" with InitialValue "5" becomes Value "5", and
                // Value "7" with InitialValue "5" stays "7".
                field.Value = String.IsNullOrWhiteSpace(field.Value) ? field.InitialValue : field.Value;
                // Clearing InitialValue runs after the fallback above; in the other order the
                // fallback would always read "".
                field.InitialValue = "";
            }

            return clonedChecksheet;
        }

        /// <summary>
        /// Resets a checksheet for cloning by assigning new IDs to all entities.
        /// </summary>
        /// <param name="checksheet">The checksheet to reset</param>
        /// <param name="newCatalogId">The new catalog ID to assign</param>
        public void ResetChecksheetForInsert(Checksheet checksheet, Guid newCatalogId)
        {
            // This runs before the section loop, so ResetSectionForInsert always sees an empty
            // owner Id from here.
            checksheet.Id = Guid.Empty; // New checksheet
            checksheet.WorkpackId = newCatalogId;
            // The link to the catalog is carried only by WorkpackId from here on.
            checksheet.Catalog = null; // Don't link to original catalog

            // Handle documents
            if (checksheet.Documents != null)
            {
                foreach (var document in checksheet.Documents)
                {
                    // Documents keep their own Ids; only the workpack link moves.
                    document.WorkpackId = newCatalogId;
                }
            }

            // Handle photos
            if (checksheet.Photos != null)
            {
                foreach (var photo in checksheet.Photos)
                {
                    photo.WorkpackId = newCatalogId;
                    // Photos get a new non-empty Guid, whereas sections and fields are set to
                    // Guid.Empty.
                    photo.Id = Guid.NewGuid(); // New ID
                }
            }

            // Handle associated devices
            if (checksheet.AssociatedDevices != null)
            {
                foreach (var device in checksheet.AssociatedDevices)
                {
                    device.CatalogId = newCatalogId;
                }
            }

            // Handle sections
            if (checksheet.Sections != null)
            {
                foreach (var section in checksheet.Sections)
                {
                    ResetSectionForInsert(section, checksheet);
                }
            }
        }

        /// <summary>
        /// Recursively resets section properties for cloning.
        /// </summary>
        private static void ResetSectionForInsert(ChecksheetSection section, Checksheet owner)
        {
            section.Id = Guid.Empty; // New section
            // When called from ResetChecksheetForInsert the owner Id is already Guid.Empty, so
            // ChecksheetId is always null on that path.
            section.ChecksheetId = owner.Id != Guid.Empty ? owner.Id : null;
            section.Checksheet = null; // Don't link to original checksheet
            section.OwnedById = null;
            section.OwnedBy = null;

            // Handle fields
            if (section.Fields != null)
            {
                foreach (var field in section.Fields)
                {
                    field.Id = Guid.Empty; // New field
                }
            }

            // Handle nested sections
            if (section.Sections != null)
            {
                foreach (var nestedSection in section.Sections)
                {
                    // Nested sections take the same top-level owner, not their parent section.
                    ResetSectionForInsert(nestedSection, owner);
                }
            }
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
                // Parent fields come before nested ones, so the list is in depth-first document
                // order.
                fields.AddRange(section.Fields);
                if (section.Sections != null)
                {
                    fields.AddRange(FlattenChecksheetSections(section.Sections));
                }
            }
            return fields;
        }
    }
}
