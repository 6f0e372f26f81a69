/*
 * Builds a synthetic catalog of 200 checksheets and saves it in a single SaveChangesAsync call.
 * The Obsolete attribute has error set to true, so any reference to this class fails compilation.
 * Each checksheet gets three sections of 50 text fields plus an Inspections section whose five
 * nested groups each hold ten checkItem fields.
 */
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Data;

namespace LorraTix.Services.Workpack;

/// <summary>
/// Provides method to generate a test workapck with checksheets, checksheet sections and checksheet fields.
/// The data that are generated are preloaded in the database
/// </summary>
/// <param name="db">Inspection DB Context for saving the data</param>
[Obsolete("No longer required as IWP builder is now used", true)]
public class GenerateWorkpackService(InspectionContext db) : ILoadWorkpackService
{
    /// <summary>
    /// The given id, name and path are used unchanged, and the whole object graph is inserted
    /// together by one AddAsync and one save.
    /// </summary>
    public async Task<Catalog> LoadAsync(Guid id, string name, string path)
    {
        var catalog = new Catalog
        {
            Id = id,
            Name = name,
            WorkpackPath = path
        };

        foreach (var c in GenerateChecksheets(200))
            catalog.Checksheets.Add(c);

        await db.Catalogs.AddAsync(catalog);
        await db.SaveChangesAsync();

        return catalog;
    }

    private IEnumerable<Checksheet> GenerateChecksheets(int count)
    {
        // With a count of 200, DossierId runs from 0 to 199 and TagNo runs from "Tag 0" to "Tag
        // 199".
        var checksheets = new Checksheet[count];
        for (var counter = 0; counter < count; counter++)
        {
            var cs = new Checksheet
            {
                DossierId = counter,
                TagNo = $"Tag {counter}",
                Description = $"This is a Lorem Ipsum... description for Tag {counter}",
                Area = "Sample Area 1",
                Location = $"Somewhere in the factory {count}"
            };

            // Each checksheet ends up with four top-level sections: three field sections and the
            // Inspections section.
            cs.Sections.AddRange(GenerateChecksheetSections(3));

            checksheets[counter] = cs;
        }

        return checksheets;
    }

    private static IEnumerable<ChecksheetSection> GenerateChecksheetSections(int sectionsToGenerate)
    {
        var list = new List<ChecksheetSection>();
        for (var i = 0; i < sectionsToGenerate; i++)
        {
            var section = new ChecksheetSection
            {
                ItemNo = i,
                Name = $"Section {i}"
            };
            section.Fields.AddRange(GenerateFields());
            list.Add(section);
        }

        // With three field sections numbered 0 to 2, this section's ItemNo is 3 + 1 = 4.
        var inspectionSection = new ChecksheetSection
        {
            ItemNo = sectionsToGenerate + 1,
            Name = "Inspections",
            Sections = GenerateInspectionQuestions()
        };

        list.Add(inspectionSection);
        return list;
    }

    private static IEnumerable<DataField> GenerateFields()
    {
        var fields = new List<DataField>();
        // Field sections number their fields 0 to 49, so each checksheet holds 150 text fields.
        for (var i = 0; i < 50; i++)
            fields.Add(new DataField
            {
                ItemNo = i,
                Name = $"Field {i}",
                InputType = "text",
                Editable = true,
            });

        return fields;
    }

    private static List<ChecksheetSection> GenerateInspectionQuestions()
    {
        const int groupCount = 5;
        var list = new List<ChecksheetSection>();
        for (var i = 0; i < groupCount; i++)
        {
            var section = new ChecksheetSection
            {
                ItemNo = i,
                Name = $"Inspection group {i}"
            };
            section.Fields.AddRange(GenerateCheckItems(10, i).ToList());

            list.Add(section);
        }
        
        return list;
    }

    private static DataField[] GenerateCheckItems(int count, int group)
    {
        var fields = new DataField[count];
        // Numbers are the product (group + 1) * (j + 1); group 0 yields 1 to 10, while group 1
        // with j = 2 yields 2 * 3 = 6.
        for (var j = 0; j < count; j++)
            fields[j] = new DataField
            {
                Name = $"Inspection question {(group + 1) * (j + 1)}",
                InputType = "checkItem",
                ItemNo = (group + 1) * (j + 1),
                Description = $"Description {(group + 1) * (j + 1)}",
                Editable = true
            };

        return fields;
    }

    private static IEnumerable<string> GenerateCommentDropdowns(int count)
    {
        var strings = new string[count];

        for (var j = 0; j < count; j++)
            strings[j] = $"Comment {j}";

        return strings;
    }
}
