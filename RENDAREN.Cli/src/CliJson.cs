using System.Text.Json;
using System.Text.Json.Serialization;

namespace RENDAREN.Cli;

/// <summary>
/// The one serializer settings block the application writes with. Kebab-case strings because
/// this is an API (the verbs and the enumeration values are both part of the promise), and
/// nulls omitted so an empty field is not a field that happens to equal its default.
/// </summary>
public static class CliJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.KebabCaseLower) },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
