/*
 * Turns whatever JSON value sits at an FAQ property into a list of question/answer records. Read
 * loads the value into a JsonDocument, and FromElement branches on the kind of that value,
 * recursing once when the value is a string that holds JSON. Text finds a field by its full name,
 * its short name, or its full name ignoring case, and only accepts string values. Write always
 * produces the array-of-objects form, so a value read in any shape is written back in that one
 * shape.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelroVex.Studio.Services;

/// <summary>
/// Reads a translated FAQ in the shapes the backend and AI drafts send it: a list of
/// {question, answer} objects (also q/a), a {question: answer} map, or either of those as a JSON
/// string. Pairs without a question are dropped. Writes a list of {question, answer} objects.
/// </summary>
public sealed class FaqListConverter : JsonConverter<IReadOnlyList<ApiAiFaq>?>
{
    /// <summary>
    /// Setting HandleNull to true makes the serializer call Read for a JSON null too. That null
    /// lands in the default branch and comes back as null.
    /// </summary>
    public override bool HandleNull => true;

    public override IReadOnlyList<ApiAiFaq>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        return FromElement(doc.RootElement);
    }

    private static IReadOnlyList<ApiAiFaq>? FromElement(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Array:
                var list = new List<ApiAiFaq>();
                foreach (var item in e.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    var q = Text(item, "question", "q");
                    if (string.IsNullOrWhiteSpace(q)) continue;
                    list.Add(new ApiAiFaq(q.Trim(), (Text(item, "answer", "a") ?? "").Trim()));
                }
                return list;
            case JsonValueKind.Object:
                var pairs = new List<ApiAiFaq>();
                foreach (var p in e.EnumerateObject())
                {
                    if (string.IsNullOrWhiteSpace(p.Name)) continue;
                    // An answer that is not a string keeps its raw JSON text, so {"Price?": 12}
                    // gives the answer "12".
                    var a = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.ToString();
                    pairs.Add(new ApiAiFaq(p.Name.Trim(), (a ?? "").Trim()));
                }
                return pairs;
            case JsonValueKind.String:
                var s = e.GetString();
                if (string.IsNullOrWhiteSpace(s)) return Array.Empty<ApiAiFaq>();
                try
                {
                    // A string such as "[{\"q\":\"Hi\",\"a\":\"Yo\"}]" is parsed and fed back
                    // through FromElement. A string that is not valid JSON, or that parses to a
                    // scalar, gives an empty list instead of null.
                    using var inner = JsonDocument.Parse(s);
                    return inner.RootElement.ValueKind is JsonValueKind.Array or JsonValueKind.Object
                        ? FromElement(inner.RootElement)
                        : Array.Empty<ApiAiFaq>();
                }
                catch (JsonException) { return Array.Empty<ApiAiFaq>(); }
            // Numbers, booleans and null give null, meaning no FAQ, rather than an empty list.
            default:
                return null;
        }
    }

    private static string? Text(JsonElement obj, string name, string shortName)
    {
        foreach (var p in obj.EnumerateObject())
        {
            // The first field that matches and has a string value wins. The short name is matched
            // only with exact case, while the full name is also matched ignoring case.
            if ((p.NameEquals(name) || p.NameEquals(shortName)
                 || string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                && p.Value.ValueKind == JsonValueKind.String)
                return p.Value.GetString();
        }
        return null;
    }

    public override void Write(Utf8JsonWriter writer, IReadOnlyList<ApiAiFaq>? value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartArray();
        foreach (var f in value)
        {
            writer.WriteStartObject();
            writer.WriteString("question", f.Question);
            writer.WriteString("answer", f.Answer);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }
}
