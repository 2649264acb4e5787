/*
 * Runs a single-instance Windows Forms launcher. On a worker thread it reads a server address from
 * server.txt and fetches a signed release list. If that list names a newer version, it streams the
 * build to a temporary file, checks its size, SHA-256 digest and file version, and swaps it in
 * with File.Replace, keeping a backup. Release holds the parsed list line and the static checks,
 * while Launcher drives the UI, the network calls and start-up. After an update the game starts
 * with a boot id; if it exits without a ready file or cannot start, the backup is restored and
 * launched.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Only Parse fills Version, Size and Digest, after the signature check; Name builds the download
/// file name from the three-part version, so 1.4.2 gives a name ending in -1.4.2.exe.
/// </summary>
sealed class Release {
    internal const string Game = "ArcaneDraftRoyale.exe";
    internal const string Index = "windows-x64.txt";
    internal Version Version;
    internal long Size;
    internal string Digest;
    internal string Name { get { return "ArcaneDraftRoyale-" + Version.ToString(3) + ".exe"; } }
    /// <summary>
    /// Hashes from the stream's current position to its end and returns 64 lowercase hex
    /// characters, the same form Parse requires for Digest, so plain string equality compares them.
    /// </summary>
    internal static string Hash(Stream stream) {
        using (SHA256 hash = SHA256.Create()) {
            return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
    /// <summary>
    /// Only the first three product version parts are kept, so builds differing only in the fourth
    /// part count as equal.
    /// </summary>
    internal static Version VersionOf(string file) {
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(file);
        return new Version(info.ProductMajorPart, info.ProductMinorPart, info.ProductBuildPart);
    }
    /// <summary>
    /// Rebuilds the signed line from the parsed fields; Parse compares it with the original text,
    /// which also enforces the two fixed prefix fields, and rejects spellings such as 01.2.3 that
    /// parse to the same Version.
    /// </summary>
    internal string Payload() { return "ADR1|windows-x64|" + Version.ToString(3) + "|" + Size + "|" + Digest; }
    internal static Release Parse(string content, string key) {
        string[] parts = content.Split('\n');
        // Exactly one signed line, a newline and a Base64 signature are allowed; a trailing
        // newline makes three parts and fails, and the length limits apply before any cryptography
        // runs.
        if (parts.Length != 2 || content.Length > 2048 || parts[0].Length > 128) throw new InvalidDataException("manifest");
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24))) {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(key);
            // The signature covers only the ASCII bytes of the first line; a malformed Base64
            // second line throws FormatException, which Work logs like any other update failure.
            if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0]), "SHA256", Convert.FromBase64String(parts[1])))
                throw new CryptographicException("signature");
        }
        string[] f = parts[0].Split('|');
        if (f.Length != 5 || !Regex.IsMatch(f[2], "^[0-9]{1,5}\\.[0-9]{1,5}\\.[0-9]{1,5}$") || !Regex.IsMatch(f[4], "^[0-9a-f]{64}$"))
            throw new InvalidDataException("fields");
        Release r = new Release { Version = new Version(f[2]), Size = long.Parse(f[3]), Digest = f[4] };
        // Size must be from 1 byte to 1 GiB, and the round-trip comparison also rejects forms such
        // as +5 or 0005 that long.Parse accepts.
        if (r.Payload() != parts[0] || r.Size < 1 || r.Size > 1024L * 1024 * 1024) throw new InvalidDataException("invalid release");
        return r;
    }
    /// <summary>
    /// CreateNew fails if the temp name already exists; reading aborts once more bytes arrive than
    /// promised, then the file is rewound and hashed, and its version is read by path after the
    /// stream closes.
    /// </summary>
    internal static void CopyVerified(Release r, Stream input, string tmp, Action<int> progress) {
        long copied = 0; byte[] buffer = new byte[128 * 1024];
        using (FileStream output = new FileStream(tmp, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) {
            int read, last = -1;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                copied += read; if (copied > r.Size) throw new InvalidDataException("oversize");
                output.Write(buffer, 0, read);
                // Integer percent, so 3,000,000 of 10,000,000 bytes gives 30; progress fires only
                // when the value changes, not once per 128 KB block.
                int percent = (int)(copied * 100 / r.Size);
                if (last != percent) { progress(percent); last = percent; }
            }
            // Flush(true) writes the data to disk before the hash reads it back from position
            // zero.
            output.Flush(true); output.Position = 0;
            // A short download leaves copied below Size and fails here even if the hash matched.
            if (copied != r.Size || Hash(output) != r.Digest) throw new InvalidDataException("hash");
        }
        if (VersionOf(tmp) != r.Version) throw new InvalidDataException("version");
    }
}

class Launcher : Form {
    readonly string folder, game, logs;
    readonly Label caption; readonly ProgressBar bar;
    /// <summary>
    /// Set to 1 only when launching fails in Work, and returned by Main as the process exit code.
    /// </summary>
    int exitCode;

    Launcher() {
        folder = AppDomain.CurrentDomain.BaseDirectory;
        game = Path.Combine(folder, Release.Game);
        logs = Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ArcaneDraftRoyale", "Startup");
        Text = "Arcane Draft Royale"; Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ClientSize = new Size(500, 152); FormBorderStyle = FormBorderStyle.FixedSingle; StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false; ControlBox = false; BackColor = Color.FromArgb(21, 19, 38);
        Controls.Add(new Label { Text = "ARCANE  DRAFT  ROYALE", Left = 26, Top = 20, Width = 448, Height = 39,
            Font = new Font("Georgia", 16, FontStyle.Bold), ForeColor = Color.FromArgb(246, 205, 126) });
        caption = new Label { Left = 28, Top = 66, Width = 447, Height = 32, Font = new Font("Segoe UI", 11), ForeColor = Color.WhiteSmoke, Text = "Проверяем обновления…" };
        Controls.Add(caption);
        bar = new ProgressBar { Left = 28, Top = 108, Width = 444, Height = 8, Style = ProgressBarStyle.Marquee }; Controls.Add(bar);
        // Work runs on a thread-pool thread once the form is visible, so the UI stays responsive
        // during downloads.
        Shown += (s, e) => ThreadPool.QueueUserWorkItem(delegate { Work(); });
    }

    /// <summary>
    /// A negative pct switches to marquee without touching Value; 0 to 100 shows determinate
    /// progress.
    /// </summary>
    void ShowState(string text, int pct) {
        BeginInvoke(new Action(delegate {
            caption.Text = text; bar.Style = pct < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            if (pct >= 0) bar.Value = pct;
        }));
    }
    void Log(string message) {
        try {
            Directory.CreateDirectory(logs); string file = Path.Combine(logs, "launcher.log");
            // Past 256 KB the log is emptied rather than rotated; IO and access errors are
            // swallowed so logging does not stop the launch.
            if (File.Exists(file) && new FileInfo(file).Length > 256 * 1024) File.WriteAllText(file, "");
            File.AppendAllText(file, DateTime.UtcNow.ToString("s") + "Z " + message + Environment.NewLine);
        } catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    internal static Uri Origin(string address) {
        Uri u; if (!Uri.TryCreate(address, UriKind.Absolute, out u) || u.Scheme != "wss" || u.UserInfo != "" || u.Query != "" || u.Fragment != ""
            || address.Length > 220 || address.Contains("\\") || !address.StartsWith("wss://", StringComparison.Ordinal)) return null;
        return new UriBuilder("https", u.Host, u.IsDefaultPort ? 443 : u.Port, "/updates/").Uri;
    }
    static string Key() {
        using (StreamReader r = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("release.public"))) return r.ReadToEnd();
    }
    /// <summary>
    /// Redirects are off and any status other than 200 throws; small selects the shorter timeouts
    /// used for the release list.
    /// </summary>
    static void Get(Uri url, bool small, Action<Stream> receive) {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.AllowAutoRedirect = false; request.Timeout = small ? 4200 : 12000; request.ReadWriteTimeout = small ? 4200 : 20000;
        request.UserAgent = "ArcaneLauncher/1"; request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
            if (response.StatusCode != HttpStatusCode.OK) throw new IOException("status");
            using (Stream stream = response.GetResponseStream()) receive(stream);
        }
    }
    string FetchUpdate() {
        string pointer = Path.Combine(folder, "server.txt");
        // A missing file or one over 224 bytes means no update check.
        if (!File.Exists(pointer) || new FileInfo(pointer).Length > 224) return null;
        Uri update = Origin(File.ReadAllText(pointer).Trim());
        if (update == null) return null;
        Release release = null;
        Get(new Uri(update, Release.Index), true, delegate (Stream s) {
            // One byte beyond the 2048 limit, so filling the buffer proves the list is too long.
            byte[] data = new byte[2049]; int total = 0, r;
            while ((r = s.Read(data, total, data.Length - total)) > 0) { total += r; if (total >= data.Length) throw new InvalidDataException("manifest size"); }
            release = Release.Parse(Encoding.ASCII.GetString(data, 0, total), Key());
        });
        // release was set inside the callback; if Get or Parse threw, control never reaches here.
        Version current = Release.VersionOf(game);
        // Only a strictly higher version leads to a download.
        if (release.Version <= current) { Log("already current " + current); return null; }
        // Staging in the game folder keeps File.Replace on one volume, and a random name avoids
        // clashing with leftovers.
        string stage = Path.Combine(folder, ".adr-" + Guid.NewGuid().ToString("N") + ".part");
        string backup = game + ".previous";
        try {
            ShowState("Загружаем версию " + release.Version + "…", 0);
            Get(new Uri(update, release.Name), false, delegate (Stream s) {
                Release.CopyVerified(release, s, stage, delegate (int pc) { ShowState("Обновление " + release.Version + "     " + pc + "%", pc); });
            });
            ShowState("Проверка пройдена. Устанавливаем…", 100);
            // Rechecks the installed version just before swapping, so a game changed during the
            // download is not overwritten.
            if (Release.VersionOf(game) != current) throw new IOException("current changed");
            // The old build is kept as .previous, and the returned path tells RunClient to watch
            // the new build.
            File.Replace(stage, game, backup);
            Log("verified and applied " + release.Version); return backup;
        } finally { try { if (File.Exists(stage)) File.Delete(stage); } catch (IOException) { } }
    }
    Process StartGame(string id) {
        var start = new ProcessStartInfo(game, "-- --arcane-launched") { WorkingDirectory = folder, UseShellExecute = false };
        // RunClient waits for a file named after this id in the log folder.
        if (id != null) start.EnvironmentVariables["ARCANE_BOOT_ID"] = id;
        return Process.Start(start);
    }
    void RunClient(string backup) {
        if (backup == null) { using (StartGame(null)) { } return; }
        string id = Guid.NewGuid().ToString("N"), ready = Path.Combine(logs, id + ".ready");
        ShowState("Запускаем новую версию…", -1); bool failed = false;
        try {
            // Up to 300 waits of 100 ms, about 30 seconds: the ready file means success, exiting
            // without it means failure, and a timeout keeps the new build and its backup.
            using (Process started = StartGame(id)) for (int i = 0; i < 300; i++) {
                if (File.Exists(ready)) break;
                if (started.WaitForExit(100)) { failed = !File.Exists(ready); break; }
            }
        } catch (Win32Exception) { failed = true; }
        if (failed) {
            // Moves the backup over the game without a second backup, then starts the restored
            // build.
            ShowState("Возвращаем рабочую версию…", -1); File.Replace(backup, game, null); Log("rollback after launch failure");
            using (StartGame(null)) { }
        } else if (File.Exists(ready)) { Log("new client ready"); try { File.Delete(ready); } catch (IOException) { } }
        else Log("startup pending after 30s, backup kept");
    }
    void Work() {
        try {
            string rollbackBackup = null;
            // Any update error is logged by type name only, and the installed build still starts.
            try { rollbackBackup = FetchUpdate(); }
            catch (Exception e) { Log("skipped update " + e.GetType().Name); ShowState("Обновление недоступно. Запускаем игру…", -1); Thread.Sleep(850); }
            RunClient(rollbackBackup);
        } catch (Exception e) { exitCode = 1; Log("start failed " + e.GetType().Name);
            MessageBox.Show("Не удалось запустить игру. Проверьте, что архив распакован полностью и папка доступна для записи.", "Arcane Draft Royale");
        } finally { BeginInvoke(new Action(Close)); }
    }
    [STAThread] static int Main() {
        // A named mutex in the session-local namespace stops a second launcher, which returns 0 at
        // once.
        bool first; using (new Mutex(true, @"Local\ArcaneDraftRoyale.Updater", out first)) {
            if (!first) return 0;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles(); using (Launcher app = new Launcher()) { Application.Run(app); return app.exitCode; }
        }
    }
}
