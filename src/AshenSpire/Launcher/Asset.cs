/*
 * A JSON-bound record for one downloadable release file: its name, API url, browser download url
 * and an optional digest that may be absent from the payload.
 */
using System.Text.Json.Serialization;

namespace AshenSpire.Launcher;

internal sealed record Asset([property: JsonPropertyName("name")] string Name, [property: JsonPropertyName("url")] string Url, [property: JsonPropertyName("browser_download_url")] string DownloadUrl, [property: JsonPropertyName("digest")] string? Digest);
