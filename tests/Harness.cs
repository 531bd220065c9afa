using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

// One test's windows could cover the ones another test clicks.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AshenSpire.Launcher.Tests;

/// <summary>
/// The built launcher copied into a folder of its own, with the stand-in release server serving a
/// release of the stand-in game.
/// </summary>
public sealed class Harness : IDisposable
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    public readonly string Root = Path.Combine(Path.GetTempPath(), "ashen-spire-" + Guid.NewGuid().ToString("N"));
    public readonly string Url;
    readonly Process server;
    public string Launcher => Path.Combine(Root, "launcher");
    public string Release => Path.Combine(Root, "release");
    public Harness(string tag)
    {
        foreach (var file in Directory.GetFiles(Bin).Select(Path.GetFileName)) {
            if (file.EndsWith(".dll") || file.StartsWith("ashen-spire-launcher.")) Copy(file, Launcher);
            if (file.StartsWith("ashen-spire.")) Copy(file, Path.Combine(Release, "ashen-spire-windows"));
        }
        Publish(tag);
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        Url = $"http://127.0.0.1:{port}/";
        server = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(Bin, "ReleaseServer.exe")}\" \"{Release}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        server.StandardOutput.ReadLine();
        Write("releases.url", Url + "repos/ashen-spire/ashen-spire/releases/latest");
        Directory.CreateDirectory(Path.Combine(Root, "tmp"));
    }
    static void Copy(string file, string folder) => File.Copy(Path.Combine(Bin, file), Path.Combine(Directory.CreateDirectory(folder).FullName, file));
    public void Publish(string tag) => File.WriteAllText(Path.Combine(Release, "release.json"), $$"""{"tag_name": "{{tag}}", "name": "Release {{tag}}", "body": "# Notes"}""");
    public string Read(string path) => File.ReadAllText(Path.Combine(Launcher, path));
    public void Write(string path, string text) => File.WriteAllText(Path.Combine(Launcher, path), text);
    /// <summary>
    /// Starts the launcher (or the one at executable, beside it) as a user does, with a temp folder
    /// that does not hold it unless tmp says otherwise.
    /// </summary>
    public Process Start(string arguments, string? tmp = null, string executable = "ashen-spire-launcher.exe", params (string Name, string Value)[] environment)
    {
        var info = new ProcessStartInfo("mono", $"\"{Path.Combine(Launcher, executable)}\" {arguments}") { UseShellExecute = false };
        info.EnvironmentVariables["TMPDIR"] = tmp ?? Path.Combine(Root, "tmp");
        foreach (var (name, value) in environment) info.EnvironmentVariables[name] = value;
        return Process.Start(info)!;
    }
    public int Run(string arguments, string? tmp = null, params (string Name, string Value)[] environment)
    {
        using var process = Start(arguments, tmp, environment: environment);
        return Exit(process);
    }
    public static int Exit(Process process)
    {
        if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException("Did not exit: " + process.StartInfo.Arguments); }
        return process.ExitCode;
    }
    /// <summary>
    /// Acts on the windows under Xvfb as a user would.
    /// </summary>
    public static void Xdotool(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false })!;
        Assert.Equal(0, Exit(process));
    }
    public void Dispose()
    {
        server.Kill(); server.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
