/*
 * Entry point. A normal run shows MainForm and returns its ExitCode. A run started with
 * --apply-update instead swaps the staged launcher over the old executable and restarts it. Any
 * failure is logged beside the executable, shown in a message box unless headless, and returned as
 * 1.
 */
using System.Diagnostics;
using System.Reflection;

namespace AshenSpire.Launcher;
internal static class Program
{
    [STAThread] static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        try {
            if (args.Length > 0 && args[0] == "--apply-update") return ApplyUpdate(args);
            // Running from under the temp folder, as happens when the exe is opened straight from
            // a zip, is refused except in demo mode.
            if (Path.GetFullPath(Environment.ProcessPath!).StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase) && !args.Contains("-demo")) throw new IOException("Extract the launcher ZIP to a permanent folder before running it.");
            if (Environment.GetEnvironmentVariable("ASHEN_SPIRE_LAUNCHER_HEADLESS") == "1" && !args.Contains("-headless")) args = [.. args, "-headless"];
            using var form = new MainForm(args);
            Application.Run(form);
            return form.ExitCode;
        } catch (Exception ex) {
            // A failure to write the log is ignored so that the original error still reaches the
            // user.
            try { File.AppendAllText(Path.Combine(Path.GetDirectoryName(Environment.ProcessPath)!, "launcher.log"), ex.Message + "\n"); } catch { }
            if (!args.Contains("-headless")) MessageBox.Show(ex.Message, "Ashen Spire", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
    static int ApplyUpdate(string[] args)
    {
        // Expects exactly the flag, the old launcher's process id and the target path.
        if (args.Length != 3 || !int.TryParse(args[1], out int processId)) throw new IOException("Invalid update arguments.");
        string current = Path.GetFullPath(Environment.ProcessPath!), target = Path.GetFullPath(args[2]), root = Path.GetDirectoryName(target)!;
        // Runs only as .launcher-next\ashen-spire-launcher.exe beside a target of that same name.
        if (Path.GetFileName(target) != "ashen-spire-launcher.exe" || !current.Equals(Path.Combine(root, ".launcher-next", "ashen-spire-launcher.exe"), StringComparison.OrdinalIgnoreCase)) throw new IOException("Unexpected launcher update location.");
        // Waits up to 30 seconds for the old launcher to exit; GetProcessById throws
        // ArgumentException when that process is already gone.
        try { using var old = Process.GetProcessById(processId); if (!SpinWait.SpinUntil(() => old.HasExited, 30000)) throw new IOException("Close the old launcher before updating."); } catch (ArgumentException) { }
        var backup = target + ".previous"; var replacement = Path.Combine(root, ".launcher-replacement");
        // Copying leaves the running staged exe in place while File.Replace consumes the copy.
        File.Copy(current, replacement, true);
        for (int i = 0; ; i++) {
            // Retries locked-file failures 20 times at 500 ms, about 10 seconds; the 21st failure
            // propagates. The old exe is kept as .previous.
            try { if (File.Exists(target)) File.Replace(replacement, target, backup); else File.Move(replacement, target); break; } catch (IOException) when (i < 20) { Thread.Sleep(500); }
        }
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true, WorkingDirectory = root });
        return 0;
    }
    /// <summary>
    /// Drops build metadata after "+", e.g. "1.4.0+abc123" becomes "1.4.0"; "dev" when the
    /// attribute is missing.
    /// </summary>
    internal static string Version => Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "dev";
}
