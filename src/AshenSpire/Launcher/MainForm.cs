/*
 * Runs the launcher window. When the form is shown, it fetches the latest release through
 * ReleaseClient and shows its notes. If the local .version differs from the release tag, or no
 * game binary exists, it downloads and installs the game zip. Check, UpdateLauncher and Play share
 * the busy flag, the last fetched release and one CancellationTokenSource. Busy() gates the
 * buttons so that a check and a launcher update never overlap, and FormClosing cancels the token
 * for all pending work. Failures are logged to launcher.log and set ExitCode to 1, which Program
 * returns. With -headless the form stays invisible, runs a check, plays if possible and closes.
 */
using System.Diagnostics;
using System.Reflection;

namespace AshenSpire.Launcher;

/// <summary>Modern native Windows GUI with decisive user-visible states.</summary>
internal sealed class MainForm : Form
{
    static readonly Color Paper = Color.FromArgb(253, 248, 236), Bronze = Color.FromArgb(138, 90, 43), Ink = Color.FromArgb(59, 42, 24);
    /// <summary>
    /// Folder of the running executable; the game dir, the log and all staging paths live under it.
    /// </summary>
    readonly string root = Path.GetDirectoryName(Environment.ProcessPath)!;
    readonly string[] args;
    readonly ReleaseClient client;
    /// <summary>
    /// Cancelled in FormClosing and disposed in FormClosed; every download, extraction and delay
    /// observes it.
    /// </summary>
    readonly CancellationTokenSource cancellation = new();
    readonly Label title = new(), status = new(), versions = new();
    readonly RichTextBox notes = new();
    readonly ProgressBar progress = new();
    readonly Button play = new(), retry = new(), update = new();
    /// <summary>
    /// Set by the latest Check as soon as Latest succeeds, even if later steps fail; UpdateLauncher
    /// does nothing while it is null.
    /// </summary>
    Release? release;
    /// <summary>
    /// True while Check or UpdateLauncher runs; Play reads it but never sets it.
    /// </summary>
    bool busy;
    /// <summary>
    /// Handle to the last started game, kept to refuse a second launch and to block updates while
    /// the game runs.
    /// </summary>
    Process? game;
    /// <summary>
    /// Reset to 0 at the start of each Check and set to 1 by any failed check or launch.
    /// </summary>
    public int ExitCode { get; private set; }
    string GameDir => Path.Combine(root, "game");
    /// <summary>
    /// Re-read from disk on every access, so it reflects a commit made moments earlier; "Not
    /// installed" never equals a release tag, which forces a download.
    /// </summary>
    string LocalVersion => File.Exists(Path.Combine(GameDir, ".version")) ? File.ReadAllText(Path.Combine(GameDir, ".version")).Trim() : "Not installed";
    public MainForm(string[] args)
    {
        this.args = args;
        client = new(root, null);
        Text = "Ashen Spire";
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new(1080, 720);
        MinimumSize = new(940, 640);
        StartPosition = FormStartPosition.CenterScreen;
        // Headless runs keep the form alive for its event flow but invisible and out of the
        // taskbar.
        if (args.Contains("-headless")) { Opacity = 0; ShowInTaskbar = false; }
        BackColor = Color.FromArgb(243, 231, 201);
        ForeColor = Ink; Font = new("Segoe UI", 10); DoubleBuffered = true;
        using var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("brand.ico");
        if (icon != null) Icon = new Icon(icon);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(26), ColumnCount = 2, RowCount = 3 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43.0f)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 57.0f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82.0f)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0f)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 142.0f));
        Controls.Add(layout);
        var header = new Label { Text = "ASHEN SPIRE", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(90, 46, 14), Font = new("Georgia", 30, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
        layout.Controls.Add(header, 0, 0); layout.SetColumnSpan(header, 2);
        var hero = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Margin = new(0, 0, 24, 0) };
        // The image is copied into a new Bitmap because Image.FromStream needs its stream kept
        // open for the image's lifetime, and this stream is disposed here.
        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("hero.png")) if (s != null) using (var image = Image.FromStream(s)) hero.Image = new Bitmap(image);
        layout.Controls.Add(hero, 0, 1);
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Paper, Padding = new(20) };
        title.Text = "The next climb awaits"; title.Dock = DockStyle.Top; title.Height = 65; title.Font = new("Georgia", 17, FontStyle.Bold); title.ForeColor = Bronze;
        notes.Dock = DockStyle.Fill; notes.ReadOnly = true; notes.BorderStyle = BorderStyle.None; notes.BackColor = Paper; notes.ForeColor = Ink; notes.Font = new("Segoe UI", 11); notes.DetectUrls = false;
        notes.Text = "Checking the latest raid build…";
        // Title is added after notes so that it docks to the top first and the Fill text box takes
        // the remaining space.
        panel.Controls.Add(notes); panel.Controls.Add(title); layout.Controls.Add(panel, 1, 1);
        var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3, Padding = new(0, 16, 0, 0) };
        // The first column flexes for status and versions; the secondary buttons and PLAY get
        // fixed widths of 175 and 180.
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100.0f)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 175f)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180f));
        actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f)); actions.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f)); actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0f));
        status.Text = "Checking for updates"; status.Dock = DockStyle.Fill; actions.Controls.Add(status, 0, 0); actions.SetColumnSpan(status, 3);
        progress.Dock = DockStyle.Fill; actions.Controls.Add(progress, 0, 1); actions.SetColumnSpan(progress, 3);
        versions.Text = $"Installed: {LocalVersion}  •  Launcher: {Program.Version}"; versions.Dock = DockStyle.Fill; versions.TextAlign = ContentAlignment.MiddleLeft; actions.Controls.Add(versions, 0, 2);
        var secondary = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
        retry.Text = "Check for updates"; retry.AutoSize = true; retry.Click += async (_, _) => await Check(); secondary.Controls.Add(retry);
        // Stays hidden until Check finds a launcher asset whose tag differs from this build's
        // version.
        update.Text = "Update launcher"; update.AutoSize = true; update.Visible = false; update.Click += async (_, _) => await UpdateLauncher(); secondary.Controls.Add(update);
        actions.Controls.Add(secondary, 1, 2);
        // Disabled until a check or the demo path confirms a playable install.
        play.Text = "PLAY"; play.Dock = DockStyle.Fill; play.Margin = new(12, 6, 0, 0); play.BackColor = Color.FromArgb(216, 103, 42); play.ForeColor = Color.White; play.FlatStyle = FlatStyle.Flat; play.Font = new("Segoe UI", 19, FontStyle.Bold); play.Enabled = false; play.Click += async (_, _) => await Play();
        actions.Controls.Add(play, 2, 2);
        layout.Controls.Add(actions, 0, 2); layout.SetColumnSpan(actions, 2);
        Shown += async (_, _) => {
            // Demo mode, from the flag or the environment variable, shows canned notes and enables
            // PLAY without any network call.
            if (args.Contains("-demo") || Environment.GetEnvironmentVariable("ASHEN_SPIRE_LAUNCHER_DEMO") == "1") { title.Text = "A new climb awaits"; notes.Text = "THE SUNFORGED SPIRE\r\n\r\nGather your party and face the guardians of the spire.\r\n\r\nPATCH NOTES\r\n• The Windows launcher now uses .NET.\r\n• Game updates keep the previous install until the new build is ready.\r\n• Existing characters and saves remain in the game’s normal save folder."; status.Text = "Demo — ready"; progress.Value = 100; play.Enabled = true; }
            else await Check();
            // Array.IndexOf gives -1 when the flag is absent; the bounds test requires a path
            // after it, e.g. ["--screenshot", "shot.png"] gives capture 0 and saves to shot.png.
            int capture = Array.IndexOf(args, "--screenshot");
            // The 500 ms delay lets layout and painting settle before the window is rendered to a
            // bitmap of its own size; the form then closes.
            if (capture >= 0 && capture + 1 < args.Length) { await Task.Delay(500); using var shot = new Bitmap(Width, Height); DrawToBitmap(shot, new Rectangle(Point.Empty, Size)); shot.Save(args[capture + 1]); Close(); }
        };
        // Cancelling on close stops in-flight downloads before FormClosed disposes the client and
        // the token source.
        FormClosing += (_, _) => cancellation.Cancel();
        FormClosed += (_, _) => { hero.Image?.Dispose(); client.Dispose(); cancellation.Dispose(); game?.Dispose(); };
    }
    void Busy(bool value)
    {
        // PLAY needs both an idle form and a game binary found in the game dir.
        busy = value; retry.Enabled = !value; update.Enabled = !value; play.Enabled = !value && Install.GameBinary(GameDir) != null;
    }
    void Log(string message)
    {
        // Only IO and access errors are swallowed, so a failing log write cannot replace the error
        // being reported.
        try { File.AppendAllText(Path.Combine(root, "launcher.log"), $"{DateTimeOffset.Now:u} {message}\n"); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Progress&lt;T&gt; created on the UI thread posts its callback back to that thread; the guard
    /// skips updates once the form is closing or gone.
    /// </summary>
    IProgress<int> DownloadProgress() => new Progress<int>(p => {
        if (!IsDisposed && !cancellation.IsCancellationRequested) progress.Value = p;
    });
    async Task Check()
    {
        // Guards against re-entry from the retry button or the Shown handler.
        if (busy) return;
        // Installing replaces the game dir, so a running game blocks the check.
        if (game is { HasExited: false }) { status.Text = "Close the game before checking for updates"; return; }
        ExitCode = 0;
        Busy(true);
        status.Text = "Checking for updates";
        progress.Value = 0;
        // A fresh GUID-named folder per check keeps the zip and extracted files apart from any
        // leftovers; the finally block removes it.
        var work = Path.Combine(root, ".game-update-" + Guid.NewGuid().ToString("N"));
        try {
            release = await client.Latest(cancellation.Token);
            (title.Text, notes.Text) = await client.Notes(release, cancellation.Token);
            var gameZip = release.Find("ashen-spire-windows.zip");
            // Downloads only when the release has the game zip and either the tag differs (local
            // "v1.2", release "v1.3") or the binary is missing.
            if (gameZip != null && (LocalVersion != release.Tag || Install.GameBinary(GameDir) == null)) {
                Directory.CreateDirectory(work);
                status.Text = "Downloading game " + release.Tag;
                var zip = Path.Combine(work, "game.zip");
                var staging = Path.Combine(work, "game");
                await client.Download(gameZip, zip, DownloadProgress(), cancellation.Token);
                status.Text = "Installing game";
                await Task.Run(() => Install.Extract(zip, staging), cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                // The existing game dir is handed to CommitGame only after a full download and
                // extraction, so failed or cancelled work never reaches it.
                Install.CommitGame(staging, GameDir, release.Tag);
            }
            status.Text = Install.GameBinary(GameDir) == null ? "This release has no Windows game. Try again later." : "Game is up to date";
            progress.Value = 100;
            // Any mismatch shows the button, not only a newer launcher: tag "v2.1.0" with version
            // "2.1.0" hides it, while "v2.0.9" shows it.
            update.Visible = release.Find("ashen-spire-launcher-windows.zip") != null && release.Tag.TrimStart('v') != Program.Version;
            versions.Text = $"Installed: {LocalVersion}  •  Latest: {release.Tag}  •  Launcher: {Program.Version}";
        } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {
        } catch (Exception ex) {
            Log(ex.Message);
            // If a previous install still has a binary, the failure is reported as non-blocking
            // because PLAY stays usable.
            status.Text = Install.GameBinary(GameDir) == null ? "Update failed — try again" : "Update unavailable — installed game is ready";
            notes.Text = ex.Message;
            ExitCode = 1;
        } finally {
            try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch (IOException) { }
            if (!IsDisposed) Busy(false);
        }
        // Headless runs end here, launching the game when possible; ExitCode then carries any
        // check or launch failure.
        if (!IsDisposed && args.Contains("-headless")) {
            if (play.Enabled) await Play();
            Close();
        }
    }
    async Task UpdateLauncher()
    {
        var asset = release?.Find("ashen-spire-launcher-windows.zip");
        // Requires a release from a prior Check that includes the launcher asset.
        if (busy || asset == null) return;
        Busy(true);
        // Fixed names under root: the staging folder is cleared before extraction, and the
        // downloaded zip is deleted in finally.
        string staging = Path.Combine(root, ".launcher-next");
        string zip = Path.Combine(root, ".launcher-download.zip");
        try {
            status.Text = "Downloading launcher update";
            await client.Download(asset, zip, DownloadProgress(), cancellation.Token);
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            await Task.Run(() => Install.Extract(zip, staging), cancellation.Token);
            var executable = Path.Combine(staging, "ashen-spire-launcher.exe");
            // The archive must contain the launcher at its top level, because ApplyUpdate accepts
            // only that exact path.
            if (!File.Exists(executable)) throw new IOException("The update contains no launcher.");
            cancellation.Token.ThrowIfCancellationRequested();
            // The staged launcher gets this process id and path; it waits for this process to
            // exit, so the form closes right after starting it.
            Process.Start(new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = root, ArgumentList = { "--apply-update", Environment.ProcessId.ToString(), Environment.ProcessPath! } });
            Close();
        } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {
        } catch (Exception ex) {
            Log(ex.Message);
            status.Text = "Launcher update failed — " + ex.Message;
        } finally {
            try { File.Delete(zip); } catch (IOException) { }
            if (!IsDisposed) Busy(false);
        }
    }
    async Task Play()
    {
        try {
            // A second launch is refused while the tracked process is alive.
            if (game is { HasExited: false }) { status.Text = "Game is already running"; return; }
            var executable = Install.GameBinary(GameDir) ?? throw new IOException("No game installed.");
            // Releases the handle of a previous, already exited game before replacing it.
            game?.Dispose(); game = null;
            game = Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(executable)! });
            status.Text = "Starting game…";
            play.Enabled = false;
            // A game that exits within 3 seconds, e.g. a crash at 1 second, is reported as a
            // failed launch rather than as running.
            await Task.Delay(3000, cancellation.Token);
            if (game == null || game.HasExited) throw new IOException("Game closed immediately. Check the game logs.");
            status.Text = "Game is running";
        } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {
        } catch (Exception ex) {
            Log(ex.Message);
            status.Text = ex.Message;
            ExitCode = 1;
        } finally {
            // Recomputed like Busy(), since PLAY was disabled during the launch wait.
            if (!IsDisposed) play.Enabled = !busy && Install.GameBinary(GameDir) != null;
        }
    }
}
