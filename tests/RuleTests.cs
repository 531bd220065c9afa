/*
 * Checks three launcher rules without a real server: release notes rendered for the panel, a
 * download rejected when its digest fails, and an install restored when committing a staged game
 * fails.
 */
using System.Net;
using System.Net.Http;

namespace AshenSpire.Launcher.Tests;

/// <summary>
/// The rules the jobs rest on.
/// </summary>
public sealed class RuleTests
{
    [Fact]
    public async Task NotesTurnTheMarkdownBodyIntoPanelText()
    {
        using var client = new ReleaseClient(".", null);
        var (title, notes) = await client.Notes(new Release("v2.0.0", "", "## Patch notes\r\n- Faster\n* Safer\nPlain", []), default);
        Assert.Equal("v2.0.0", title);
        // The heading is upper-cased and its markers dropped, both dash and star bullets become
        // dots, and the mixed line ends all come out as CRLF.
        Assert.Equal("PATCH NOTES\r\n• Faster\r\n• Safer\r\nPlain", notes);
    }
    [Fact]
    public async Task DownloadRefusesAFileThatDoesNotMatchItsDigest()
    {
        using var client = new ReleaseClient(".", new Answer());
        // The handler always returns the body "game", whose hash cannot match the stated digest,
        // so Download must throw and name the asset.
        var error = await Assert.ThrowsAsync<IOException>(() => client.Download(new Asset("game.zip", "", "http://release.invalid/game.zip", "sha256:00"), Path.GetTempFileName(), new Progress<int>(), default));
        Assert.Contains("game.zip", error.Message);
    }
    [Fact]
    public void CommitGamePutsTheOldInstallBackWhenTheSwapFails()
    {
        var game = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "game")).FullName;
        File.WriteAllText(Path.Combine(game, ".version"), "v1.0.0");
        // Staging inside the install moves aside with it, so moving staging into place fails.
        var staging = Directory.CreateDirectory(Path.Combine(game, "staging")).FullName;
        Assert.ThrowsAny<IOException>(() => Install.CommitGame(staging, game, "v1.1.0"));
        // The old version marker proves the install was moved back.
        Assert.Equal("v1.0.0", File.ReadAllText(Path.Combine(game, ".version")));
    }
    /// <summary>
    /// Answers every request with 200 and a fixed body.
    /// </summary>
    sealed class Answer : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("game") });
    }
}
