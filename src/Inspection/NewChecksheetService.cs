/*
 * Assembles a new blank checksheet for a catalog. Header sections are mapped from a JSON template
 * file found through the path service, then InspectionBuilder's fixed sections and a block of
 * inspection questions read from the database are appended. CreateAsync fills in identity and
 * descriptive data and calls CreateSectionsAsync, which sets section order and numbering.
 * CopyAsync builds such a fresh checksheet and then carries over an existing one's protection type
 * and header values.
 */
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Inspection.Manager.Models.Workpack.Misc;
using LorraTix.Inspection.Manager.Models.Workpack.Template;
using LorraTix.Inspection.Manager.Serialization;
using LorraTix.Models.Inspections;
using LorraTix.Services.IO;
using Microsoft.EntityFrameworkCore;

namespace LorraTix.Inspection;

public class NewChecksheetService(IPathService pathService, InspectionContext db)
{
    /// <summary>
    /// The header template is read from disk on every call, and its top-level sections begin the
    /// section list.
    /// </summary>
    private async Task<List<ChecksheetSection>> CreateHeaderAsync(Guid workpackId)
    {
        var headerTemplatePath = pathService.GetHeaderPath(workpackId);
        var headerTemplateStr = await File.ReadAllTextAsync(headerTemplatePath);
        var headerTemplate = JsonSerializer.Deserialize<ChecksheetTemplate>(headerTemplateStr);

        return headerTemplate.Sections.Select(CreateSection).ToList();
    }
    
    /// <summary>
    /// Recurses through nested sections, copying each listed property into a new checksheet object.
    /// </summary>
    private static ChecksheetSection CreateSection(TemplateSection section)
    {
        return new ChecksheetSection
        {
            ItemNo = section.ItemNo,
            FieldName = section.FieldName,
            Name = section.Name,
            Sections = section.Sections.Select(CreateSection).ToList(),
            Fields = section.Fields.Select(CreateField).ToList(),
            IsAdditional = section.IsAdditional,
            InputType = section.InputType
        };
    }
    
    private static DataField CreateField(TemplateField field)
    {
        return new DataField
        {
            ItemNo = field.ItemNo,
            FieldName = field.FieldName,
            Name = field.Name,
            InputType = field.InputType,
            DataType = field.DataType,
            ColSpan = field.ColSpan,
            Editable = field.Editable,
        };
    }

    private async Task<ChecksheetSection> CreateIqsAsync(int itemNo, Guid workpackId)
    {
        // The catalog whose Id equals the workpack id supplies the IqsId that selects the question
        // set.
        var catalog = await db.Catalogs
            .AsNoTracking()
            .Where(catalog => catalog.Id == workpackId)
            .FirstOrDefaultAsync();
        
        // Questions are ordered by ItemNo in the database and grouped in memory; GroupBy keeps
        // groups in order of first appearance and elements in source order, so each group's first
        // question has its lowest ItemNo.
        var iqsGroups = (await db.InspectionQuestions
            .AsNoTracking()
            .Where(iqs => iqs.IqsId == catalog.IqsId)
            .OrderBy(iqs => iqs.ItemNo)
            .ToListAsync())
            .GroupBy(iqs => iqs.ExGroup)
            .ToList();

        // Each key is matched back to its group and flattened, giving the same questions per
        // group. For example, questions 1 (group A), 2 (B) and 3 (A) give group A holding 1 and 3,
        // numbered 1, then group B holding 2, numbered 2.
        var groups = iqsGroups.Select(group => group.Key)
            .Select(exrGroup => new
            {
                exrGroup, iqsGroup = iqsGroups
                    .Where(group => group.Key == exrGroup)
                    .SelectMany(group => group)
                    .ToArray()
            })
            .Select(entry => CreateIqsGroup(entry.exrGroup, entry.iqsGroup))
            .ToList();

        return new ChecksheetSection
        {
            ItemNo = itemNo + 1,
            FieldName = "iqs",
            Name = "Inspection Questions",
            Sections = groups
        };
    }

    private static ChecksheetSection CreateIqsGroup(string groupName, InspectionQuestion[] group)
    {
        // The label comes from the group's first question, and a blank one becomes General.
        var groupLabel = group.First().ExGroupLabel;
        if (string.IsNullOrWhiteSpace(groupLabel))
        {
            groupLabel = "General";
        }
        
        return new ChecksheetSection
        {
            ItemNo = group[0].ItemNo,
            Name = groupLabel,
            FieldName = "ex_group_" + groupName,
            Fields = group.Select(CreateIqsField).ToList()
        };
    }

    private static DataField CreateIqsField(InspectionQuestion iqs)
    {
        // Each question becomes an editable check item whose value starts as NC, linked back by
        // question id.
        return new DataField
        {
            ItemNo = iqs.ItemNo,
            InputType = "checkItem",
            DataType = "string",
            InspectionQuestionId = iqs.Id,
            Value = "NC",
            Editable = true
        };
    }
    
    public async Task<Checksheet> CreateAsync(NewChecksheetData data)
    {
        // The same new Guid serves as the checksheet Id and, as text, as its BlankCsId.
        var id = Guid.NewGuid();
        var checksheet = new Checksheet
        {
            Id = id,
            WorkpackId = data.CatalogId,
            BlankCsId = id.ToString(),
            TagNo = data.TagNo,
            Description = data.Description,
            Area = data.Area,
            Location = data.Location,
        };

        checksheet.Sections = (await CreateSectionsAsync(data.CatalogId)).ToList();
        checksheet.CreatedAt = DateTime.Now;
        checksheet.Type = ChecksheetType.BlankChecksheet;
        checksheet.Grade = data.Grade;

        return checksheet;
    }

    public async Task<Checksheet> CopyAsync(Checksheet reference, NewChecksheetData data)
    {
        var copy = await CreateAsync(data);
        copy.ProtectionType = reference.ProtectionType;

        var headerSections = reference.Sections
            .Where(section => section.FieldName is "equipment_data" or "custom_fields");

        foreach (var headerSection in headerSections)
        {
            // The copy's section is matched by ItemNo and its fields by FieldName; First throws if
            // either is absent from the new checksheet.
            var section = copy.Sections.First(section => section.ItemNo == headerSection.ItemNo);

            foreach (var headerField in headerSection.Fields)
            {
                var field = section.Fields.First(field => field.FieldName == headerField.FieldName);

                // A blank reference value falls back to the reference's InitialValue, so an empty
                // Value with InitialValue X gives the copy X.
                field.Value = string.IsNullOrWhiteSpace(headerField.Value)
                    ? headerField.InitialValue
                    : headerField.Value;
            }
        }

        return copy;
    }
    
    private async Task<List<ChecksheetSection>> CreateSectionsAsync(Guid workpackId)
    {
        var sections = await CreateHeaderAsync(workpackId);

        var hasAssociatedEquipment = sections.Any(s => s.FieldName == "assoc_eq");
        
        if (!hasAssociatedEquipment)
        {
            sections.Add(InspectionBuilder.CreateAssociatedEquipment(sections.Count));
        }
        
        // Each append reads sections.Count after the previous one, so order sets numbering: with
        // three header sections and no associated equipment among them, associated equipment gets
        // 4, questions 5, additional 6, and sign-off 999.
        sections.Add(await CreateIqsAsync(sections.Count, workpackId));
        sections.Add(InspectionBuilder.CreateAdditional(sections.Count));
        sections.Add(InspectionBuilder.CreateSignOff(InspectionBuilder.DefaultSignatureFields));
        
        return sections;
    }
}
