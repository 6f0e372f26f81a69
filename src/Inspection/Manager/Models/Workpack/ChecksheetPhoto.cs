/*
 * A photo owned by one checksheet. It adds the owner's id and navigation, both kept out of JSON,
 * to the Id and WorkpackId key it inherits from Photo.
 */
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;

namespace LorraTix.Inspection.Manager.Models.Workpack;

public class ChecksheetPhoto : Photo
{
    [JsonIgnore]
    public Guid ChecksheetId { get; set; }

    [JsonIgnore]
    public Checksheet? Checksheet { get; set; } = null; 
}
