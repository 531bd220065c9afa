using System.IO.Compression;

namespace AshenSpire.Launcher;

/// <summary>
/// Game files on disk; the installed game is replaced only by a complete staged one.
/// </summary>
internal static class Install
{
    /// <summary>
    /// Null when no game binary is installed, which keeps PLAY disabled.
    /// </summary>
    public static string? GameBinary(string dir) => File.Exists(Path.Combine(dir, "ashen-spire.exe")) ? Path.Combine(dir, "ashen-spire.exe") : null;
    public static void Extract(string zip, string dir) => ZipFile.ExtractToDirectory(zip, dir);
    /// <summary>
    /// Tags staging with its release, then swaps it in; the old install is put back when the swap
    /// fails and deleted only once the new one stands in its place.
    /// </summary>
    public static void CommitGame(string staging, string gameDir, string tag)
    {
        File.WriteAllText(Path.Combine(staging, ".version"), tag);
        var old = gameDir + ".previous";
        if (Directory.Exists(old)) Directory.Delete(old, true);
        bool installed = Directory.Exists(gameDir);
        if (installed) Directory.Move(gameDir, old);
        try { Directory.Move(staging, gameDir); } catch { if (installed) Directory.Move(old, gameDir); throw; }
        try { if (installed) Directory.Delete(old, true); } catch (IOException) { }
    }
}
