using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace AshenSpire.Launcher;

/// <summary>
/// Reads the latest release and downloads its assets. A releases.url file beside the launcher
/// points it at another release server.
/// </summary>
internal sealed class ReleaseClient : IDisposable
{
    readonly string root;
    readonly HttpClient http;
    public ReleaseClient(string root, HttpMessageHandler? handler)
    {
        this.root = root;
        http = handler == null ? new() : new(handler);
        // GitHub refuses requests without a User-Agent.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ashen-spire-launcher/" + Program.Version);
    }
    string LatestUrl => File.Exists(Path.Combine(root, "releases.url")) ? File.ReadAllText(Path.Combine(root, "releases.url")).Trim() : "https://api.github.com/repos/ashen-spire/ashen-spire/releases/latest";
    public async Task<Release> Latest(CancellationToken token)
    {
        using var response = await http.GetAsync(LatestUrl, token);
        if (!response.IsSuccessStatusCode) throw new IOException($"Release check failed: {(int)response.StatusCode} {response.ReasonPhrase}");
        return JsonSerializer.Deserialize<Release>(await response.Content.ReadAsStringAsync()) ?? throw new IOException("Release check failed: empty answer");
    }
    /// <summary>
    /// Title and plain text for the panel: headings upper-cased, list items as bullets.
    /// </summary>
    public Task<(string Title, string Notes)> Notes(Release release, CancellationToken token)
    {
        var lines = (release.Body ?? "").Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).Select(l => l.StartsWith("#") ? l.TrimStart('#').Trim().ToUpperInvariant() : l.StartsWith("- ") || l.StartsWith("* ") ? "• " + l.Substring(2) : l);
        return Task.FromResult((string.IsNullOrWhiteSpace(release.Name) ? release.Tag : release.Name!, string.Join("\r\n", lines)));
    }
    /// <summary>
    /// Streams the asset to path, reporting 0–100 when its length is known; a digest that does not
    /// match the file throws.
    /// </summary>
    public async Task Download(Asset asset, string path, IProgress<int> progress, CancellationToken token)
    {
        using var response = await http.GetAsync(asset.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        long length = response.Content.Headers.ContentLength ?? 0, done = 0;
        using var sha = SHA256.Create();
        using (var input = await response.Content.ReadAsStreamAsync()) using (var output = File.Create(path)) {
            var buffer = new byte[81920];
            for (int n; (n = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0;) {
                await output.WriteAsync(buffer, 0, n, token);
                sha.TransformBlock(buffer, 0, n, null, 0);
                done += n;
                if (length > 0) progress.Report((int)(done * 100 / length));
            }
        }
        sha.TransformFinalBlock([], 0, 0);
        if (asset.Digest is { } digest && !digest.Equals("sha256:" + BitConverter.ToString(sha.Hash).Replace("-", ""), StringComparison.OrdinalIgnoreCase)) throw new IOException($"{asset.Name} does not match its digest.");
    }
    public void Dispose() => http.Dispose();
}
