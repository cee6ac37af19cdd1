/*
 * Converts a labeled footprint to indented JSON stamped with the current format version, and back
 * again. Reading ignores the case of property names. It returns null instead of throwing for blank
 * text, malformed JSON, or a document that lacks its label, footprint or entry arrays.
 */
using System.Text.Json;

namespace ZalsaNia.Core.Traces;

public sealed class TraceSerializer
{
    public const string CurrentFormatVersion = "1.0";

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    public string Serialize(string label, SystemSnapshot footprint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        ArgumentNullException.ThrowIfNull(footprint);

        var document = new TraceDocument(CurrentFormatVersion, label, footprint);
        return JsonSerializer.Serialize(document, Options);
    }

    public TraceDocument? TryDeserialize(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            var document = JsonSerializer.Deserialize<TraceDocument>(json, Options);

            // A JSON array that is missing leaves its ImmutableArray default, and a default array
            // would throw on use, so such documents are rejected here.
            if (document is null ||
                string.IsNullOrWhiteSpace(document.Label) ||
                document.Footprint is null ||
                document.Footprint.RegistryEntries.IsDefault ||
                document.Footprint.FileSystemEntries.IsDefault)
            {
                return null;
            }

            return document;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
