/*
 * Turns legacy checksheet PDFs into the sectioned checksheet model, and builds a catalog header
 * template. Each PDF carries a serialized Transport in its "cs_transport" form field, which
 * LoadCsTransportFromPdfAsync extracts. For a checksheet, the equipment-data groups come first,
 * then custom fields, associated equipment, inspection questions, additional and sign-off
 * sections. Later section numbers come from the current section count, so the steps must run in
 * this order. The header path follows the same grouping, but its field list comes from the default
 * V4 field set rather than from the transport's values.
 */
using System.Linq;
using LorraTix.Inspection;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Compatibility;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Inspection.Manager.Models.Workpack.Template;
using LorraTix.Inspection.Manager.Serialization;
using LorraTix.Utilities.Workpack;
using Xfinium.Pdf;
using Xfinium.Pdf.Forms;
using static LorraTix.Inspection.Manager.Serialization.JsonSerializer;

namespace LorraTix.Services.Workpack;

public class OldChecksheetConverter
{
	#region Private Fields
	
	private readonly IO.IPathService _pathService;
	
	#endregion Private Fields

	#region Constructor

	public OldChecksheetConverter(IO.IPathService pathService)
	{
		_pathService = pathService;
	}
	
	#endregion Constructor

	#region Public Methods

	/// <summary>
	/// Converts every checksheet of the catalog at once; each task rewrites only its own
	/// Checksheet, while all tasks read the same question list.
	/// </summary>
	public async Task ConvertChecksheetAsync(Catalog catalog, IEnumerable<InspectionQuestion> iqsList)
	{
		await Task.WhenAll(catalog.Checksheets.Select(ics => ConvertCsTransportToSection(ics, iqsList)));
	}

	/// <summary>
	/// The template is built from the catalog's checksheet PDF and written as JSON to the catalog's
	/// header path, replacing any existing file.
	/// </summary>
	public async Task CreateHeaderFileAsync(Catalog catalog)
	{
		var data = ConvertEquipmentDataToTemplate(
			Deserialize<Transport>(
				await LoadCsTransportFromPdfAsync(_pathService.GetChecksheetPdfPath(catalog.Id))));
		var json = Serialize(data);
		await File.WriteAllTextAsync(_pathService.GetHeaderPath(catalog.Id), json);
	}

	#endregion Public Methods

	#region Private Methods
	/// <summary>
	/// The file is copied into memory and closed before parsing, so the PDF handle is not held
	/// while the document is read. The position is reset to 0 because CopyToAsync leaves it at the
	/// end of the stream.
	/// </summary>
	private static async Task<string?> LoadCsTransportFromPdfAsync(string filePath)
	{
		MemoryStream stream = new();
		FileStream fileStream = File.OpenRead(filePath);
		await fileStream.CopyToAsync(stream);
		fileStream.Close();
		stream.Position = 0;
		var document = new PdfFixedDocument(stream);
		var formFields = document.Form;
		var returnField = formFields.Fields["cs_transport"] as PdfTextBoxField;
		return returnField!.Text;
	}
	/// <summary>
	/// Any existing sections are replaced. Associated devices must be added before check items,
	/// because each new section takes its number from the section count at that moment.
	/// </summary>
	private async Task ConvertCsTransportToSection(Checksheet ics, IEnumerable<InspectionQuestion> iqsList)
	{
		if (ics.Grade == "CS")
		{
			ics.Grade = "X";
		}
		
		var csTransport = Deserialize<Transport>(await LoadCsTransportFromPdfAsync(_pathService.GetChecksheetPath(ics.WorkpackId.ToString(), ics.Filename)));
		ics.Sections = new List<ChecksheetSection>();
		ics.Sections.AddRange(ConvertEquipmentDataToSection(csTransport, ics));
		AddAssociatedDevices(csTransport, ics);
		AddCheckItems(ics, iqsList);
		ics.Sections.Add(InspectionBuilder.CreateAdditional(ics.Sections.Count));
		ics.Sections.Add(InspectionBuilder.CreateSignOff(csTransport.SignOff));
	}
	
	/// <summary>
	/// Groups keep the order in which their first field appears in the default set, and are
	/// numbered from 1. For example, three groups give sections 1 to 3, and the custom fields
	/// section then takes 4 through the shared index.
	/// </summary>
	private static IEnumerable<ChecksheetSection> ConvertEquipmentDataToSection(Transport transport, Checksheet ics)
	{
		var sections = new List<ChecksheetSection>();
		var fields = Deserialize<Dictionary<string, V4DataField>>(V4EquipmentData.Default);
		var groupedData = fields.GroupBy(field => field.Value.Group).ToArray();
		var index = 0;
		foreach (var sectionName in groupedData.Select(group => group.Key))
		{
			var section = new ChecksheetSection
			{
				ItemNo = ++index,
				FieldName = "equipment_data",
				Name = sectionName,
				Fields = []
			};
			foreach (var field in groupedData.Single(g => g.Key == sectionName))
			{
				var (fieldKey, fieldData) = field;
				// A default field with no entry in the transport is left out of the checksheet, so
				// a section can end up with no fields.
				if (!transport.Data.TryGetValue(fieldKey, out var equipmentData))
				{
					continue;
				}
				// Protection handling runs before the field is added, so it can only see fields
				// already placed earlier in the same section.
				var appField = CreateDataField(fieldKey, fieldData, equipmentData);
				ProcessProtectionType(fieldKey, appField, transport, ics, section);

				section.Fields.Add(appField);
			}
			sections.Add(section);
		}

		sections.Add(CreateCustomFieldsSection(transport, ref index));
		return sections;
	}

	private static DataField CreateDataField(string key, V4DataField dataField, EquipmentData equipmentData)
	{
		return new DataField
		{
			ItemNo = dataField.ItemNo,
			Name = dataField.Name,
			FieldName = key,
			InitialValue = equipmentData.DefaultValue,
			Editable = true,
			InputType = key switch
			{
				"is_simple" => "dropdown",
				"exr_prot" => "protection-type",
				_ => "text"
			},
			ColSpan = dataField.ColSpan
		};
	}

	/// <summary>
	/// For "exr_prot", the protection type becomes ["i"] when the transport's "is_simple" is "Y".
	/// Otherwise it is parsed from the field's value, and a value containing "Simple" also forces
	/// ["i"].
	/// </summary>
	private static void ProcessProtectionType(string key, DataField field, Transport transport, Checksheet ics, ChecksheetSection section)
	{
		switch (key)
		{
			case "exr_prot":
				{
					if (transport.Data.TryGetValue("is_simple", out var isSimpleData) && 
					    !string.IsNullOrWhiteSpace(isSimpleData.DefaultValue) &&
					    isSimpleData.DefaultValue.Trim() == "Y")
					{
						ics.ProtectionType = ["i"];
					}
					else
					{
						ics.ProtectionType = ProtectionTypeConverters.CreateFromString(field.InitialValue);
						if (!string.IsNullOrEmpty(field.InitialValue) && field.InitialValue.Contains("Simple", StringComparison.OrdinalIgnoreCase))
						{
							// This only finds an "is_simple" field that was added earlier in this
							// same section. If none is found, the flag is left to the "is_simple"
							// case.
							var isSimpleField = section.Fields.FirstOrDefault(f => f.FieldName == "is_simple");
							if (isSimpleField != null)
							{
								isSimpleField.InitialValue = "1";
								isSimpleField.Value = "1";
							}
							
							ics.ProtectionType = ["i"];
						}
					}
				}
				break;
			case "is_simple":
				{
					if (transport.Data.TryGetValue(key, out EquipmentData data))
					{
						// The transport says "Y"/"N"; the field and the popup work with "1"/"0".
						field.Value = data.DefaultValue?.Trim() == "Y" ? "1" : "0";
					}				
				}
				break;
		}
	}

	/// <summary>
	/// The index is passed by reference, so the caller's counter moves on to this section's number.
	/// </summary>
	private static ChecksheetSection CreateCustomFieldsSection(Transport transport, ref int sectionIndex)
	{
		var section = new ChecksheetSection
		{
			ItemNo = ++sectionIndex,
			FieldName = "custom_fields",
			Name = "Custom Fields",
			Fields = []
		};

		// Custom fields are the transport's "other_" keys, except the associated equipment
		// details. Each item number is the key's last digit, so "other_3" gives item 3.
		foreach (var (key, data) in transport.Data
					 .Where(d => d.Key.StartsWith("other_") && d.Key != "other_assoc_eq_details")
					 .OrderBy(d => d.Key))
		{
			section.Fields.Add(new DataField
			{
				ItemNo = (int)char.GetNumericValue(key[^1]),
				FieldName = key,
				Name = string.IsNullOrWhiteSpace(data.Label) ? key : data.Label,
				InputType = "text",
				Editable = true,
				InitialValue = data.DefaultValue
			});
		}

		return section;
	}

	/// <summary>
	/// Questions are grouped by ExGroup and each group is sorted by ItemNo. The group section takes
	/// the lowest item number and the first question's label, or "General" when that label is
	/// empty. An empty question list still adds the parent section, with no groups in it.
	/// </summary>
	private static void AddCheckItems(Checksheet ics, IEnumerable<InspectionQuestion> iqsList)
	{
		var inspSection = new ChecksheetSection
		{
			ItemNo = ics.Sections.Count + 1,
			FieldName = "iqs",
			Name = "Inspection Questions",
			Sections = []
		};
		var groupedIqs = iqsList.GroupBy(iqs => iqs.ExGroup).ToArray();

		foreach (var inspRating in groupedIqs.Select(group => group.Key))
		{
			var iqsSet = groupedIqs.Single(g => g.Key == inspRating)
				.OrderBy(iqs => iqs.ItemNo)
				.ToArray();
			var sectionName = iqsSet.First().ExGroupLabel;
			if (string.IsNullOrEmpty(sectionName)){
				sectionName = "General";
			}
			var exGroup = new ChecksheetSection
			{
				ItemNo = iqsSet[0].ItemNo,
				FieldName = string.IsNullOrEmpty(inspRating) ? "general" : "ex_group_" + inspRating,
				Name = sectionName,
				Fields = []
			};
			foreach (var iqs in iqsSet)
			{
				// Every question starts unchecked as "NC", in both its value and its initial
				// value.
				exGroup.Fields.Add(new DataField
				{
					Name = iqs.ItemNo.ToString(),
					InputType = "checkItem",
					Editable = true,
					Value = "NC",
					InitialValue = "NC",
					ItemNo = iqs.ItemNo,
					InspectionQuestion = iqs
				});
			}
			inspSection.Sections.Add(exGroup);
		}
		ics.Sections.Add(inspSection);
	}

	private static void AddAssociatedDevices(Transport transport, Checksheet ics)
	{
		// The device list is replaced, not merged, so a checksheet keeps only the devices from its
		// transport.
		ics.AssociatedDevices = [];
		ics.AssociatedDevices.AddRange(transport.AssociatedDevices);
		
		var assocEqSection = new ChecksheetSection
		{
			ItemNo = ics.Sections.Count + 1,
			FieldName = "assoc_eq",
			Name = "Associated Equipment",
			Sections = [],
			Fields = []
		};
		
		// The details text is the only field in this section. The devices themselves live in
		// AssociatedDevices, not here.
		if (transport.Data.TryGetValue("other_assoc_eq_details", out var otherData))
		{
			assocEqSection.Fields.Add(new DataField
			{
				ItemNo = 0,
				FieldName = "other_assoc_eq_details",
				Name = string.IsNullOrWhiteSpace(otherData.Label) ?
					"Other Associated Equipment Details (Glands/Plugs/Adapters/etc)" :
					otherData.Label,
				InputType = "text",
				Editable = true,
				ColSpan = 12,
				InitialValue = otherData.DefaultValue
			});
		}
		
		ics.Sections.Add(assocEqSection);
	}

	/// <summary>
	/// Unlike the checksheet conversion, every default field is included whether or not the
	/// transport has a value, and no values are filled in. The custom fields and associated
	/// equipment sections then continue the numbering.
	/// </summary>
	private static ChecksheetTemplate ConvertEquipmentDataToTemplate(Transport transport)
	{
		var template = new ChecksheetTemplate();
		var sections = new List<TemplateSection>();
		var fields = Deserialize<Dictionary<string, V4DataField>>(V4EquipmentData.Default);
		var groupedData = fields.GroupBy(field => field.Value.Group).ToArray();
		var index = 0;
		foreach (var sectionName in groupedData.Select(group => group.Key))
		{
			var section = new TemplateSection
			{
				ItemNo = ++index,
				FieldName = "equipment_data",
				Name = sectionName,
				Fields = []
			};
			foreach (var field in groupedData.Single(g => g.Key == sectionName))
			{
				var (fieldKey, fieldData) = field;
				section.Fields.Add(new TemplateField
				{
					ItemNo = fieldData.ItemNo,
					Name = fieldData.Name,
					FieldName = fieldKey,
					DataType = "string",
					InputType = fieldKey switch
					{
						"is_simple" => "dropdown",
						"exr_prot" => "protection-type",
						_ => "text"
					},
					Editable = true,
					ColSpan = fieldData.ColSpan
				});
			}
			sections.Add(section);
		}
		
		sections.Add(CreateTemplateCustomFieldsSection(transport, ref index));
		sections.Add(CreateTemplateAssocEqSection(transport, ref index));
		
		template.Sections = sections;
		return template;
	}

	private static TemplateSection CreateTemplateCustomFieldsSection(Transport transport, ref int sectionNo)
	{
		var section = new TemplateSection
		{
			ItemNo = ++sectionNo,
			FieldName = "custom_fields",
			Name = "Custom Fields",
			Fields = new List<TemplateField>()
		};

		// The same key filter and ordering as the checksheet custom fields are used here. The name
		// is the label as given, with no fallback to the key.
		foreach (var (key, data) in transport.Data.Where(d => d.Key.StartsWith("other_") && d.Key != "other_assoc_eq_details").OrderBy(d => d.Key))
		{
			section.Fields.Add(new TemplateField
			{
				ItemNo = (int)char.GetNumericValue(key[^1]),
				FieldName = key,
				Name = data.Label,
				DataType = "string",
				InputType = "text",
				Editable = true
			});
		}

		return section;
	}

	private static TemplateSection CreateTemplateAssocEqSection(Transport transport, ref int sectionNo)
	{
		var section = new TemplateSection
		{
			ItemNo = ++sectionNo,
			FieldName = "assoc_eq",
			Name = "Associated Equipment",
			Fields = new List<TemplateField>()
		};
		
		if (transport.Data.TryGetValue("other_assoc_eq_details", out var otherData))
		{
			section.Fields.Add(new TemplateField
			{
				ItemNo = 0,
				FieldName = "other_assoc_eq_details",
				Name = string.IsNullOrWhiteSpace(otherData.Label) ?
					"Other Associated Equipment Details (Glands/Plugs/Adapters/etc)" :
					otherData.Label,
				InputType = "text",
				Editable = true,
				ColSpan = 12
			});
		}
		
		return section;
	}
	#endregion Private Methods
}
