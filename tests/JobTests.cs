namespace AshenSpire.Launcher.Tests;

/// <summary>
/// The jobs, through the launcher started as a user starts it.
/// </summary>
public sealed class JobTests
{
    [Fact]
    public void HeadlessCheckInstallsPlaysAndANewerTagReplacesTheInstall()
    {
        using var launcher = new Harness("v1.0.0");
        Assert.Equal(0, launcher.Run("-headless"));
        Assert.Equal("v1.0.0", launcher.Read("game/.version"));
        Assert.Contains("started", launcher.Read("game/game.log"));
        launcher.Publish("v1.1.0");
        // The environment variable instead of -headless must give the same headless check, install
        // and play.
        Assert.Equal(0, launcher.Run("", null, ("ASHEN_SPIRE_LAUNCHER_HEADLESS", "1")));
        Assert.Equal("v1.1.0", launcher.Read("game/.version"));
        Assert.Contains("started", launcher.Read("game/game.log"));
    }
    [Fact]
    public void FailuresExitOneAndAreLogged()
    {
        using var launcher = new Harness("v1.0.0");
        Assert.Equal(0, launcher.Run("-headless"));
        // A failed check leaves the installed game in place, and it still plays.
        launcher.Write("releases.url", launcher.Url + "download/missing");
        Assert.Equal(1, launcher.Run("-headless"));
        Assert.Contains("404", launcher.Read("launcher.log"));
        Assert.Equal("v1.0.0", launcher.Read("game/.version"));
        // game.log is appended to, so two lines mean the failed check still started the installed
        // game after the first run did.
        Assert.Equal(2, launcher.Read("game/game.log").Split('\n').Count(l => l.Contains("started")));
        // A game that exits at once (an assembly without an entry point) is reported.
        launcher.Write("releases.url", launcher.Url + "latest");
        launcher.Publish("v1.1.0");
        // The server zips ashen-spire-windows anew on each release request, so v1.1.0 installs the
        // test assembly, which exits at once.
        File.Copy(typeof(JobTests).Assembly.Location, Path.Combine(launcher.Release, "ashen-spire-windows", "ashen-spire.exe"), true);
        Assert.Equal(1, launcher.Run("-headless"));
        Assert.Contains("Game closed immediately", launcher.Read("launcher.log"));
    }
    [Fact]
    public void AGameThatFailsToStartLeavesTheCheckWorking()
    {
        using var launcher = new Harness("v1.0.0");
        using var window = launcher.Start("");
        try {
            // --sync blocks until a window with this exact title exists, so the first check has
            // installed v1.0.0.
            Harness.Xdotool("search --sync --name \"^Game is up to date$\"");
            // The game runs once (an assembly that exits at once), then cannot be started at all.
            var game = Path.Combine(launcher.Launcher, "game", "ashen-spire.exe");
            File.Copy(typeof(JobTests).Assembly.Location, game, true);
            Harness.Xdotool("search --sync --name \"^PLAY$\" mousemove --window %1 20 20 click 1");
            Harness.Xdotool("search --sync --name \"^Game closed immediately\"");
            File.WriteAllText(game, "");
            Harness.Xdotool("search --sync --name \"^PLAY$\" mousemove --window %1 20 20 click 1");
            Harness.Xdotool("search --sync --name \"^Access denied$\"");
            launcher.Publish("v1.1.0");
            // The check runs again after both failed plays and installs the newly published tag.
            Harness.Xdotool("search --sync --name \"^Check for updates$\" mousemove --window %1 5 5 click 1");
            Harness.Xdotool("search --sync --name \"^Game is up to date$\"");
            Assert.Equal("v1.1.0", launcher.Read("game/.version"));
        } finally { window.Kill(); }
    }
    [Fact]
    public void UnderTheTempFolderOnlyDemoStarts()
    {
        using var launcher = new Harness("v1.0.0");
        // TMPDIR is Root, which holds the launcher folder, so headless refuses with exit code 1.
        Assert.Equal(1, launcher.Run("-headless", launcher.Root));
        Assert.Contains("permanent folder", launcher.Read("launcher.log"));
        var shot = Path.Combine(launcher.Root, "shot.png");
        // With the same temp folder, -demo still runs and exits 0 after writing the screenshot.
        Assert.Equal(0, launcher.Run($"-demo --screenshot \"{shot}\"", launcher.Root));
        Assert.True(File.Exists(shot));
        // Demo makes no release check, so nothing is installed.
        Assert.False(Directory.Exists(Path.Combine(launcher.Launcher, "game")));
    }
}
