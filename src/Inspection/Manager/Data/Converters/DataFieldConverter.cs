/*
 * Lets Entity Framework keep a DataField in one string column: it is written with
 * JsonSerializer.Serialize and rebuilt with JsonSerializer.Deserialize on read.
 */
namespace LorraTix.Inspection.Manager.Data.Converters;

using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Inspection.Manager.Serialization;

public class DataFieldConverter : ValueConverter<DataField, string>
{
    public DataFieldConverter() : base(
        v => JsonSerializer.Serialize(v),
        v => JsonSerializer.Deserialize<DataField>(v),
        null
    ) { }

}
