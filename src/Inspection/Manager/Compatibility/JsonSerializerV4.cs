namespace LorraTix.Inspection.Manager.Compatibility;

using System.Text.Json;
using LorraTix.Inspection.Manager.Models.Workpack.Compatibility;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Inspection.Manager.Serialization;

public static class JsonSerializerV4
{
    public static TValue Deserialize<TValue>(string json)
    {
        // A string such as "12" is accepted for a numeric property. Checksheet values go through
        // ChecksheetDocumentsJsonConverter.
        return System.Text.Json.JsonSerializer.Deserialize<TValue>(json, new JsonSerializerOptions
        {
            // Have to use this old v4 snake case policy because we're loading v4 data that was saved with it.
            PropertyNamingPolicy = new SnakeCaseNamingPolicy(),
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
            Converters = { new ChecksheetDocumentsJsonConverter() }
        });
    }
}
