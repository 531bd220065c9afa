using System.Text.Json.Serialization;

namespace AshenSpire.Launcher;

/// <summary>
/// Latest release as read from JSON; Name and Body may be absent.
/// </summary>
internal sealed record Release([property: JsonPropertyName("tag_name")] string Tag, [property: JsonPropertyName("name")] string? Name, [property: JsonPropertyName("body")] string? Body, [property: JsonPropertyName("assets")] Asset[] Assets)
{
    public Asset? Find(string name) => Assets.FirstOrDefault(a => a.Name == name);
}
