/*
 * Converts DateTime values for System.Text.Json, writing them only to whole-second precision.
 */
namespace LorraTix.Inspection.Manager.Data.Converters;

using System.Text.Json;
using System.Text.Json.Serialization;

public class DateTimeMicrosecondsRemover : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        string? dateString = reader.GetString();
        // A JSON null gives default(DateTime) instead of a parse. Any other string is parsed with
        // DateTime.Parse under the current culture.
        return dateString != null ? DateTime.Parse(dateString) : default;
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        // Drops the fractional seconds, so a value with 12:30:45.678 is written as 12:30:45.
        writer.WriteStringValue(value.ToString("yyyy-MM-dd HH:mm:ss"));
    }
}
