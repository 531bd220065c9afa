using System.Diagnostics;
using System.Reflection;

namespace AshenSpire.Launcher.Tests;

/// <summary>
/// The launcher update, pressed in the window as a user presses it, and the refusals of
/// --apply-update.
/// </summary>
public sealed class UpdateTests
{
    static readonly string Source = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "src"));
    [Fact]
    public void UpdateLauncherReplacesItWithTheNewBuildAndStartsIt()
    {
        using var launcher = new Harness("v1.1.0");
        // Publishes the launcher built at 1.1.0, as the README does.
        using (var build = Process.Start(new ProcessStartInfo("dotnet", $"build \"{Source}\" -v q -nodeReuse:false -p:UseSharedCompilation=false -p:Version=1.1.0 -o \"{Path.Combine(launcher.Release, "ashen-spire-launcher-windows")}\"") { UseShellExecute = false })!) Assert.Equal(0, Harness.Exit(build));
        using var old = launcher.Start("");
        // The button first shows at its panel's corner, over Check for updates, and is laid out
        // before the versions line names the latest release.
        Harness.Xdotool("search --sync --name \"Latest: v1\\.1\\.0\"");
        Harness.Xdotool("search --onlyvisible --name \"^Update launcher$\" mousemove --window %1 3 3 click 1");
        Assert.Equal(0, Harness.Exit(old));
        // The new launcher runs once its window shows its version; the test then closes it.
        Harness.Xdotool("search --sync --name \"Launcher: 1\\.1\\.0\" windowkill %1");
        var executable = Path.Combine(launcher.Launcher, "ashen-spire-launcher.exe");
        Assert.Equal(new Version(1, 1, 0, 0), AssemblyName.GetAssemblyName(executable).Version);
        Assert.Equal(new Version(1, 0, 0, 0), AssemblyName.GetAssemblyName(executable + ".previous").Version);
    }
    [Fact]
    public void ApplyUpdateWaitsForTheOldLauncherToExit()
    {
        using var launcher = new Harness("v1.1.0");
        var target = Path.Combine(launcher.Launcher, "ashen-spire-launcher.exe");
        var next = Directory.CreateDirectory(Path.Combine(launcher.Launcher, ".launcher-next")).FullName;
        foreach (var file in Directory.GetFiles(launcher.Launcher)) File.Copy(file, Path.Combine(next, Path.GetFileName(file)));
        // A process that is not the staged launcher's child stands in for an old launcher still closing.
        using var old = Process.Start("sleep", "3");
        using (var apply = launcher.Start($"--apply-update {old.Id} \"{target}\"", executable: Path.Combine(".launcher-next", "ashen-spire-launcher.exe"))) Assert.Equal(0, Harness.Exit(apply));
        Assert.True(old.HasExited);
        Assert.True(File.Exists(target + ".previous"));
        Harness.Xdotool("search --sync --name \"Launcher: 1\\.0\\.0\" windowkill %1");
    }
    [Fact]
    public void ApplyUpdateRefusesWrongArgumentsAndALauncherOutsideLauncherNext()
    {
        using var launcher = new Harness("v1.1.0");
        var target = Path.Combine(launcher.Launcher, "ashen-spire-launcher.exe");
        foreach (var (arguments, message) in new[] { ("--apply-update 1", "Invalid update arguments."), ($"--apply-update 1 \"{target}\"", "Unexpected launcher update location.") }) {
            using var process = launcher.Start(arguments);
            // The refusal shows in a message box, which the user closes.
            Harness.Xdotool("search --sync --onlyvisible --name \"^OK$\" mousemove --window %1 10 10 click 1");
            Assert.Equal(1, Harness.Exit(process));
            Assert.Contains(message, launcher.Read("launcher.log"));
        }
    }
}
