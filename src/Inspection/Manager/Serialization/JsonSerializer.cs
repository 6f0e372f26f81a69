/*
 * Wraps System.Text.Json with one shared options object: snake_case property names, numbers
 * accepted when quoted as strings, and the DateTimeMicrosecondsRemover converter. The class name
 * shadows System.Text.Json.JsonSerializer, which is why the calls inside use the fully qualified
 * name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using LorraTix.Inspection.Manager.Data.Converters;
using LorraTix.Inspection.Manager.Extensions;

namespace LorraTix.Inspection.Manager.Serialization
{
    public static class JsonSerializer
    {
        /// <summary>
        /// Explicit JsonPropertyName attributes override this naming policy. Dictionary keys keep
        /// their own spelling because DictionaryKeyPolicy is not set.
        /// </summary>
        private static readonly JsonSerializerOptions DefaultOptions = new()
        {
            PropertyNamingPolicy = new SnakeCaseNamingPolicy(),
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            Converters =
            {
                new DateTimeMicrosecondsRemover()
            }
        };

        public static string Serialize<TValue>(TValue value)
        {
            return System.Text.Json.JsonSerializer.Serialize(value, DefaultOptions);
        }

        public static TValue? Deserialize<TValue>(string json)
        {
            // Null or empty input returns default, which is null for reference types, instead of
            // throwing. Whitespace-only or malformed JSON still throws JsonException.
            if (string.IsNullOrEmpty(json)) return default;

            return System.Text.Json.JsonSerializer.Deserialize<TValue>(json, DefaultOptions);
        }
    }

    internal class SnakeCaseNamingPolicy : JsonNamingPolicy
    {
        public override string ConvertName(string name) => name.ToSnakeCase();
    }
}
