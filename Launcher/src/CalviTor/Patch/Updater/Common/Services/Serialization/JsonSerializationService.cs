/*
 * Serializes and parses JSON with System.Text.Json using one options object built in the
 * constructor; names keep their C# spelling on output, are matched in any case on input, and enums
 * are written as names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Serialization;
using CalviTor.Patch.Core.Services;

namespace CalviTor.Patch.Updater.Common.Services.Serialization
{
    /// <summary>
    /// JSON with the C# property names, read case-insensitively, enums written as strings.
    /// </summary>
    public class JsonSerializationService : BaseService<JsonSerializationService>, IJsonSerializationService
    {
        private readonly JsonSerializerOptions _options;

        public JsonSerializationService(IRuntimeContext context, bool indented) : base(context)
        {
            // The indented flag switches to multi-line output; the enum converter still reads
            // numbers such as 2 as well as names.
            _options = new JsonSerializerOptions
            {
                WriteIndented = indented,
                PropertyNameCaseInsensitive = true,
                Converters = { new JsonStringEnumConverter() }
            };
        }

        public string Serialize<T>(T value)
        {
            return JsonSerializer.Serialize(value, _options);
        }

        public T Deserialize<T>(string json)
        {
            try
            {
                // Only JsonException becomes default; a null string still throws.
                return JsonSerializer.Deserialize<T>(json, _options);
            }
            catch (JsonException)
            {
                return default;
            }
        }
    }
}
