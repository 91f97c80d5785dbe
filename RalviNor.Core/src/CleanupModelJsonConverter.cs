using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalviNor.Core;

/// <summary>
/// Reads <see cref="CleanupModel"/> either as a name (via <see cref="CleanupModels.Parse"/>,
/// case-insensitive, old backend names included) or as an integer; integers that are not a defined
/// value fall back to <see cref="CleanupModel.Auto"/>. Writing always produces the camel-cased name.
/// </summary>
public sealed class CleanupModelJsonConverter : JsonConverter<CleanupModel>
{
    public override CleanupModel Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.String => CleanupModels.Parse(reader.GetString()!),
            JsonTokenType.Number when reader.TryGetInt32(out var raw) && Enum.IsDefined((CleanupModel)raw) => (CleanupModel)raw,
            JsonTokenType.Number => CleanupModel.Auto,
            _ => throw new JsonException($"CleanupModel: {reader.TokenType}"),
        };

    public override void Write(Utf8JsonWriter writer, CleanupModel value, JsonSerializerOptions options) =>
        writer.WriteStringValue(JsonNamingPolicy.CamelCase.ConvertName(value.ToString()));
}
