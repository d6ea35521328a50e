/*
 * Runs a Windows Forms game launcher that copies itself into a per-user folder, reads a remote
 * version.json, and downloads, verifies and unpacks game builds into an install folder the user
 * picks. On Shown, InstallSelf runs on the UI thread and CheckForUpdates starts on a background
 * thread; that worker may swap in a newer launcher, asks for a folder on first run through Invoke,
 * and calls DownloadAndInstall when the local version is older. GameRoot, remote and busy are
 * shared between the UI thread and the workers, and worker-side control changes go through UI.
 * While busy is set, Play and folder changes do nothing and a user close asks first.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.IO.Compression;

namespace ApexLauncher
{
    internal class LauncherForm : Form
    {
        private static readonly Color Bg = Color.FromArgb(14, 16, 24);
        private static readonly Color Panel = Color.FromArgb(26, 29, 40);
        private static readonly Color Accent = Color.FromArgb(242, 78, 26);
        private static readonly Color TextCol = Color.FromArgb(235, 237, 242);
        private static readonly Color Dim = Color.FromArgb(140, 146, 160);

        /// <summary>
        /// Fixed under LocalApplicationData; holds the launcher copy and installdir.txt, and is the
        /// game root for older installs that kept Game directly here.
        /// </summary>
        private readonly string Root;          // %LocalAppData%\ApexRacing - launcher + settings
        /// <summary>
        /// Null means no folder has been chosen yet; GameDir and VersionFile then fall back to
        /// Root.
        /// </summary>
        private string GameRoot;               // install folder the user picked (Game\ lives inside it)
        private readonly Label title, status, notes;
        private readonly ProgressBar bar;
        private readonly Button play;
        private readonly LinkLabel site, folder;

        private string InstallDirFile { get { return Path.Combine(Root, "installdir.txt"); } }
        /// <summary>
        /// With GameRoot "D:\Apex Racing", GameDir is "D:\Apex Racing\Game" and VersionFile is
        /// "D:\Apex Racing\version.txt".
        /// </summary>
        private string GameDir { get { return Path.Combine(GameRoot ?? Root, "Game"); } }
        private string VersionFile { get { return Path.Combine(GameRoot ?? Root, "version.txt"); } }
        /// <summary>
        /// Written by CheckForUpdates on a worker thread and read by PickInstallDir for the space
        /// estimate; null until a check succeeds and again after one fails.
        /// </summary>
        private RemoteInfo remote = null;
        // the update server; APEX_UPDATE_SERVER points it elsewhere (a test or stand-in server)
        private readonly string Server = Environment.GetEnvironmentVariable("APEX_UPDATE_SERVER") ?? "http://203.0.113.10:8080";
        /// <summary>
        /// Set for the whole of MoveInstall and DownloadAndInstall and cleared in their finally
        /// blocks; OnPlay, OnChangeFolder and OnFormClosing read it.
        /// </summary>
        private bool busy = false;

        public LauncherForm()
        {
            Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ApexRacing");
            Text = "Apex Racing";
            ClientSize = new Size(620, 300);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Bg;
            // A failed icon lookup is ignored so the form still opens.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

            title = new Label { Text = "APEX RACING", Font = new Font("Segoe UI", 26f, FontStyle.Bold), ForeColor = TextCol, AutoSize = true, Location = new Point(28, 22) };
            var strip = new Panel { BackColor = Accent, Bounds = new Rectangle(32, 78, 90, 4) };
            notes = new Label { Font = new Font("Segoe UI", 9.5f), ForeColor = Dim, Bounds = new Rectangle(32, 96, 556, 70) };
            status = new Label { Font = new Font("Segoe UI", 10f), ForeColor = TextCol, Bounds = new Rectangle(32, 178, 556, 22), Text = "Checking for updates..." };
            bar = new ProgressBar { Bounds = new Rectangle(32, 204, 556, 14), Style = ProgressBarStyle.Marquee };
            play = new Button
            {
                Text = "PLAY", Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = Color.White, BackColor = Accent,
                FlatStyle = FlatStyle.Flat, Bounds = new Rectangle(428, 236, 160, 46), Enabled = false
            };
            play.FlatAppearance.BorderSize = 0;
            play.Click += delegate { OnPlay(); };
            site = new LinkLabel
            {
                Text = "Website", Font = new Font("Segoe UI", 9.5f), LinkColor = Dim, ActiveLinkColor = Accent,
                AutoSize = true, Location = new Point(32, 252)
            };
            // Opens the server root through the shell; a failure to start it is ignored.
            site.LinkClicked += delegate { try { Process.Start(Server + "/"); } catch {} };

            folder = new LinkLabel
            {
                Font = new Font("Segoe UI", 9f), LinkColor = Dim, ActiveLinkColor = Accent, ForeColor = Dim,
                Bounds = new Rectangle(100, 252, 320, 40)
            };
            folder.LinkClicked += delegate { OnChangeFolder(); };

            Controls.AddRange(new Control[] { title, strip, notes, status, bar, play, site, folder });
            // Loaded before ShowFolder so the link shows the saved folder straight away.
            GameRoot = LoadInstallDir();
            ShowFolder();

            // Deferred to Shown so the window handle exists before the worker calls Invoke or
            // BeginInvoke; IsBackground lets the process exit even if the check is still waiting
            // on the network.
            Shown += delegate { InstallSelf(); new Thread(CheckForUpdates) { IsBackground = true }.Start(); };
        }

        // ---------------- self-install ----------------
        private void InstallSelf()
        {
            // remove the old launcher EXE renamed by a previous self-update
            try { if (File.Exists(Application.ExecutablePath + ".old")) File.Delete(Application.ExecutablePath + ".old"); } catch {}
            // Copy and shortcut share one try, so any failure silently skips every later step,
            // including the shortcut.
            try
            {
                Directory.CreateDirectory(Root);
                string me = Application.ExecutablePath;
                string target = Path.Combine(Root, "ApexLauncher.exe");
                // Copies only when running from somewhere other than Root, because copying a file
                // onto itself throws.
                if (!string.Equals(Path.GetFullPath(me), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                    File.Copy(me, target, true);

                // desktop shortcut
                string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Apex Racing.lnk");
                // WScript.Shell is created and driven through reflection, so no COM interop
                // reference is needed.
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                object shell = Activator.CreateInstance(t);
                object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                Type st = sc.GetType();
                st.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target });
                st.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { Root });
                // ",0" selects the first icon embedded in the launcher copy.
                st.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target + ",0" });
                st.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { "Apex Racing" });
                // Each start rewrites the shortcut so it points at the copy under Root.
                st.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
            }
            catch {}
        }

        /// <summary>
        /// installdir.txt wins if it has non-empty text; otherwise Root is returned when Root\Game
        /// exists; otherwise null. A read error falls through to the Root\Game check.
        /// </summary>
        private string LoadInstallDir()
        {
            try
            {
                if (File.Exists(InstallDirFile))
                {
                    string d = File.ReadAllText(InstallDirFile).Trim();
                    if (d.Length > 0) return d;
                }
            }
            catch {}
            // migrate an old per-user install (everything stored directly under %LocalAppData%\ApexRacing)
            if (Directory.Exists(Path.Combine(Root, "Game"))) return Root;
            return null;
        }

        /// <summary>
        /// GameRoot changes even if writing the file fails, so the choice then lasts only for this
        /// session.
        /// </summary>
        private void SaveInstallDir(string dir)
        {
            GameRoot = dir;
            try
            {
                Directory.CreateDirectory(Root);
                File.WriteAllText(InstallDirFile, dir);
            }
            catch {}
            ShowFolder();
        }

        private void ShowFolder()
        {
            // Marshalled because MoveInstall and CheckForUpdates call it from worker threads.
            UI(delegate
            {
                string show = GameRoot ?? "not chosen yet";
                folder.Text = "Install folder: " + show + "   (change)";
                // "(change)" is exactly 8 characters, so only that word at the end is clickable.
                folder.LinkArea = new LinkArea(folder.Text.Length - 8, 8);
            });
        }

        /// <summary>
        /// D: is used only if it is ready and a fixed disk; a missing drive throws and falls
        /// through to the LocalApplicationData path.
        /// </summary>
        private static string DefaultInstallDir()
        {
            try
            {
                DriveInfo d = new DriveInfo("D");
                if (d.IsReady && d.DriveType == DriveType.Fixed) return @"D:\Apex Racing";
            }
            catch {}
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ApexRacing");
        }

        // folder picker; returns <chosen>\Apex Racing, or null if cancelled / too little space
        private string PickInstallDir(string current)
        {
            string start = current ?? DefaultInstallDir();
            using (var dlg = new FolderBrowserDialog())
            {
                // For example a 2 GiB zip (Size 2147483648) gives need 6442450944, shown as "6.0
                // GB". With no remote info or Size 0 there is no hint and no space check.
                long need = remote != null && remote.Size > 0 ? remote.Size * 3L : 0; // zip + its extracted size
                dlg.Description = "Choose where to install Apex Racing" + (need > 0 ? string.Format(" (it needs about {0:0.0} GB free).", need / 1073741824.0) : ".")
                    + "\nA folder called \"Apex Racing\" is made inside the one you pick.";
                dlg.ShowNewFolderButton = true;
                // Starts the dialog at the parent, since "Apex Racing" is appended afterwards:
                // "D:\Apex Racing" opens at "D:\". A null or missing parent falls back to the
                // drive root.
                string parent = Path.GetDirectoryName(start.TrimEnd('\\'));
                dlg.SelectedPath = Directory.Exists(parent ?? "") ? parent : Path.GetPathRoot(start);
                if (dlg.ShowDialog(this) != DialogResult.OK || string.IsNullOrEmpty(dlg.SelectedPath)) return null;
                string chosen = dlg.SelectedPath;
                // Appends only when the last segment differs, so picking "D:\Apex Racing" does not
                // become "D:\Apex Racing\Apex Racing".
                if (!Path.GetFileName(chosen.TrimEnd('\\')).Equals("Apex Racing", StringComparison.OrdinalIgnoreCase))
                    chosen = Path.Combine(chosen, "Apex Racing");
                if (need > 0)
                {
                    try
                    {
                        DriveInfo d = new DriveInfo(Path.GetPathRoot(chosen));
                        // Too little space only warns; answering Yes keeps the folder. Errors
                        // reading the drive skip the check.
                        if (d.AvailableFreeSpace < need
                            && MessageBox.Show(this, string.Format("{0} only has {1:0.0} GB free - Apex Racing needs about {2:0.0} GB. Use it anyway?",
                                d.Name, d.AvailableFreeSpace / 1073741824.0, need / 1073741824.0), "Apex Racing", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                            return null;
                    }
                    catch {}
                }
                return chosen;
            }
        }

        private void OnChangeFolder()
        {
            if (busy) return;
            string to = PickInstallDir(GameRoot);
            // Cancelling, or picking the current folder (case-insensitive, trailing backslash
            // ignored), does nothing.
            if (to == null || (GameRoot != null && Path.GetFullPath(to).TrimEnd('\\').Equals(Path.GetFullPath(GameRoot).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))) return;
            string from = GameRoot;
            // Files are moved only when the current folder holds a working install (version.txt
            // plus RacingGame.exe); otherwise it just switches folders, leaves old files behind
            // and checks again.
            if (from != null && LocalVersion() != null)
                new Thread(() => MoveInstall(from, to)) { IsBackground = true }.Start();
            else // nothing installed here yet - just switch and (re)check
            {
                SaveInstallDir(to);
                new Thread(CheckForUpdates) { IsBackground = true }.Start();
            }
        }

        private void MoveInstall(string from, string to)
        {
            busy = true;
            try
            {
                // Loops until no game process from the old folder remains. Invoke blocks the
                // worker until the dialog is answered, and Cancel returns with the UI unchanged
                // while finally still clears busy.
                while (IsGameRunning(Path.Combine(from, "Game")))
                {
                    DialogResult r = (DialogResult)Invoke((Func<DialogResult>)(() =>
                        MessageBox.Show(this, "Please close Apex Racing so it can be moved.", "Apex Racing", MessageBoxButtons.RetryCancel, MessageBoxIcon.Information)));
                    if (r == DialogResult.Cancel) return;
                }
                UI(delegate { play.Enabled = false; bar.Style = ProgressBarStyle.Marquee; status.Text = "Moving the game to " + to + "..."; });
                Directory.CreateDirectory(to);
                string src = Path.Combine(from, "Game"), dst = Path.Combine(to, "Game");
                // Any Game folder already at the target is deleted first, because Directory.Move
                // throws if the destination exists.
                if (Directory.Exists(dst)) Directory.Delete(dst, true);
                // Directory.Move is only used within one volume; across drives the tree is copied
                // and the source then deleted.
                if (string.Equals(Path.GetPathRoot(src), Path.GetPathRoot(dst), StringComparison.OrdinalIgnoreCase))
                    Directory.Move(src, dst);
                else
                {
                    CopyDir(src, dst);
                    Directory.Delete(src, true);
                }
                string vf = Path.Combine(from, "version.txt");
                if (File.Exists(vf))
                {
                    File.Copy(vf, Path.Combine(to, "version.txt"), true);
                    File.Delete(vf);
                }
                // Saved only after the files are in place, so a failure earlier leaves GameRoot on
                // the old folder.
                SaveInstallDir(to);
                UI(delegate { bar.Style = ProgressBarStyle.Blocks; bar.Value = 100; status.Text = "Moved to " + to + ". Ready to race!"; play.Enabled = true; });
            }
            catch (Exception ex)
            {
                // LocalVersion still reads the old GameRoot here, so Play is enabled only if a
                // working install remains there.
                UI(delegate { bar.Style = ProgressBarStyle.Blocks; bar.Value = 0; status.Text = "Couldn't move the game: " + ex.Message; play.Enabled = LocalVersion() != null; });
            }
            finally { busy = false; }
        }

        /// <summary>
        /// Copies the tree recursively, overwriting files that already exist in dst.
        /// </summary>
        private static void CopyDir(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (string f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(src)) CopyDir(d, Path.Combine(dst, Path.GetFileName(d)));
        }

        /// <summary>
        /// Returns true only after the new exe has started and a close is queued; false leaves this
        /// launcher running and the game check continues.
        /// </summary>
        private bool UpdateLauncher()
        {
            try
            {
                string me = Application.ExecutablePath;
                string newExe = me + ".new", oldExe = me + ".old";
                UI(delegate { status.Text = "Updating the launcher..."; });
                // The ticks query string makes each request URL unique so caches do not serve an
                // old file.
                using (var wc = new WebClient()) wc.DownloadFile(Server + "/ApexLauncher.exe?t=" + DateTime.UtcNow.Ticks, newExe);
                // Downloads under 10000 bytes are deleted and the update is abandoned.
                if (new FileInfo(newExe).Length < 10000) { File.Delete(newExe); return false; }
                if (File.Exists(oldExe)) File.Delete(oldExe);
                // The renamed ".old" file is deleted by InstallSelf on the next start.
                File.Move(me, oldExe); // a running exe can be renamed (not overwritten) on Windows
                File.Move(newExe, me);
                Process.Start(new ProcessStartInfo(me) { UseShellExecute = true });
                // busy is cleared before Close so OnFormClosing cannot show the quit prompt.
                UI(delegate { busy = false; Close(); });
                return true;
            }
            catch { return false; }
        }

        // ---------------- state ----------------
        private string LocalVersion()
        {
            try
            {
                // A version counts only if version.txt exists and RacingGame.exe is found under
                // GameDir; any I/O error reads as "not installed".
                return File.Exists(VersionFile) && FindGameExe() != null ? File.ReadAllText(VersionFile).Trim() : null;
            }
            catch { return null; }
        }

        private string FindGameExe()
        {
            if (!Directory.Exists(GameDir)) return null;
            // Searches every subfolder and uses the first match returned.
            string[] hits = Directory.GetFiles(GameDir, "RacingGame.exe", SearchOption.AllDirectories);
            return hits.Length > 0 ? hits[0] : null;
        }

        /// <summary>
        /// Compares dot-separated segments as numbers, treating missing or non-numeric segments as
        /// 0: "1.10" vs "1.9" is positive since 10 &gt; 9, and "1.2" vs "1.2.0" is 0.
        /// </summary>
        private static int CompareVersions(string a, string b)
        {
            string[] pa = (a ?? "0").Split('.'), pb = (b ?? "0").Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                int va = 0, vb = 0;
                if (i < pa.Length) int.TryParse(pa[i], out va);
                if (i < pb.Length) int.TryParse(pb[i], out vb);
                if (va != vb) return va.CompareTo(vb);
            }
            return 0;
        }

        // ---------------- update worker ----------------
        private static string JsonString(string json, string key)
        {
            // Unescape so Windows paths like "Game\\RacingGame.exe" come back as "Game\RacingGame.exe".
            var m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            // The pattern takes the first quoted value for the key anywhere in the text, escapes
            // included; an absent key gives null.
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
        }

        private static long JsonNumber(string json, string key)
        {
            // Takes unsigned digits only; an absent key, or a value too large for long, gives 0.
            var m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*([0-9]+)");
            long v;
            return m.Success && long.TryParse(m.Groups[1].Value, out v) ? v : 0;
        }

        private void CheckForUpdates()
        {
            // Read before the network call so the failure message can offer the installed version.
            string local = LocalVersion();
            try
            {
                string json;
                using (var wc = new WebClient())
                {
                    // no-cache together with the ticks query string asks proxies for a fresh copy.
                    wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                    json = wc.DownloadString(Server + "/version.json?t=" + DateTime.UtcNow.Ticks);
                }
                // Missing fields stay null or 0, and these are handled later: no hash means no
                // verification, and Launcher 0 never triggers a launcher update.
                remote = new RemoteInfo
                {
                    Version = JsonString(json, "version"),
                    File = JsonString(json, "file"),
                    Size = JsonNumber(json, "size"),
                    Sha256 = JsonString(json, "sha256"),
                    Notes = JsonString(json, "notes"),
                    Launcher = (int)JsonNumber(json, "launcher")
                };
            }
            catch (Exception ex)
            {
                // Cleared so PickInstallDir shows no size hint and skips the space check.
                remote = null;
                UI(delegate
                {
                    bar.Style = ProgressBarStyle.Blocks; bar.Value = 0;
                    if (local != null) { status.Text = "Can't reach the update server - playing your installed version " + local + "."; play.Enabled = true; }
                    else status.Text = "Can't reach the update server: " + ex.Message;
                });
                return;
            }

            // Example: launcher 3 on the server against constant 2 tries an update; if
            // UpdateLauncher fails, the game check carries on.
            if (remote.Launcher > ApexLauncherApp.LauncherVersion && UpdateLauncher())
                return;

            UI(delegate { notes.Text = remote.Notes ?? ""; });

            // First visit: pick an install folder before we download anything.
            if (GameRoot == null)
            {
                // The dialog must run on the UI thread; Invoke blocks this worker until it closes.
                string chosen = (string)Invoke((Func<string>)(() => PickInstallDir(null)));
                if (chosen == null)
                {
                    UI(delegate { bar.Style = ProgressBarStyle.Blocks; bar.Value = 0; status.Text = "Choose an install folder (link below) to download the game."; });
                    return;
                }
                SaveInstallDir(chosen);
            }

            // A local version equal or newer skips the download. A missing remote version compares
            // as "0", so any installed version counts as up to date.
            if (local != null && CompareVersions(local, remote.Version) >= 0)
            {
                UI(delegate { bar.Style = ProgressBarStyle.Blocks; bar.Value = 100; status.Text = "Up to date (version " + local + ")."; play.Enabled = true; });
                return;
            }

            DownloadAndInstall(local);
        }

        private void DownloadAndInstall(string local)
        {
            busy = true;
            // Both sit inside GameRoot, on the same volume as GameDir, so the staged folder can be
            // moved into place with Directory.Move.
            string zipPath = Path.Combine(GameRoot, "download.zip");
            string stagedDir = Path.Combine(GameRoot, "Game.new");
            try
            {
                Directory.CreateDirectory(GameRoot);
                UI(delegate
                {
                    status.Text = (local == null ? "Downloading Apex Racing " : "Updating to version ") + remote.Version + "...";
                    bar.Style = ProgressBarStyle.Blocks; bar.Value = 0; play.Enabled = false;
                });

                // The async download provides progress events; this worker waits on the event, and
                // the completion handler's error is rethrown after the client is disposed.
                var done = new ManualResetEvent(false);
                Exception err = null;
                using (var wc = new WebClient())
                {
                    wc.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e)
                    {
                        // Falls back to remote.Size when the server sends no length; 50 MB of 200
                        // MB gives 25.
                        long total = e.TotalBytesToReceive > 0 ? e.TotalBytesToReceive : remote.Size;
                        int pct = total > 0 ? (int)(e.BytesReceived * 100 / total) : 0;
                        UI(delegate
                        {
                            // Clamped because the bar only accepts 0 to 100.
                            bar.Value = Math.Max(0, Math.Min(100, pct));
                            status.Text = string.Format("Downloading version {0}...  {1:0} / {2:0} MB", remote.Version, e.BytesReceived / 1048576.0, total / 1048576.0);
                        });
                    };
                    wc.DownloadFileCompleted += delegate(object s, System.ComponentModel.AsyncCompletedEventArgs e) { err = e.Error; done.Set(); };
                    wc.DownloadFileAsync(new Uri(Server + "/builds/" + remote.File), zipPath);
                    done.WaitOne();                     // runs off the UI thread, so this is fine
                }
                if (err != null) throw err;

                // Skipped when version.json has no sha256; the hash becomes uppercase hex without
                // dashes and is compared case-insensitively.
                if (!string.IsNullOrEmpty(remote.Sha256))
                {
                    UI(delegate { status.Text = "Verifying download..."; });
                    string actual;
                    using (var fs = File.OpenRead(zipPath))
                    using (var sha = SHA256.Create())
                        actual = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
                    if (!actual.Equals(remote.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("the download was corrupted - please try again.");
                }

                // Checked just before the old files are replaced, since a running game may hold
                // them open.
                while (IsGameRunning(GameDir))
                {
                    DialogResult r = (DialogResult)Invoke((Func<DialogResult>)(() =>
                        MessageBox.Show(this, "Please close Apex Racing so it can be updated.", "Apex Racing", MessageBoxButtons.RetryCancel, MessageBoxIcon.Information)));
                    if (r == DialogResult.Cancel) throw new Exception("update cancelled.");
                }

                UI(delegate { status.Text = "Installing..."; bar.Style = ProgressBarStyle.Marquee; });
                // Extracts into a staging folder first, so a failed extraction leaves the old Game
                // intact; leftover files there would make extraction throw.
                if (Directory.Exists(stagedDir)) Directory.Delete(stagedDir, true);
                ZipFile.ExtractToDirectory(zipPath, stagedDir);
                if (Directory.Exists(GameDir)) Directory.Delete(GameDir, true);
                Directory.Move(stagedDir, GameDir);
                // Written last, so LocalVersion reports the new version only once Game is in
                // place.
                File.WriteAllText(VersionFile, remote.Version);
                File.Delete(zipPath);

                UI(delegate { bar.Style = ProgressBarStyle.Blocks; bar.Value = 100; status.Text = "Installed version " + remote.Version + ". Ready to race!"; play.Enabled = true; });
            }
            catch (Exception ex)
            {
                // Partial files are removed with errors ignored, so the failure message still
                // appears.
                try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch {}
                try { if (Directory.Exists(stagedDir)) Directory.Delete(stagedDir, true); } catch {}
                // If the failure came after GameDir was deleted, this is null and Play stays
                // disabled.
                string installed = LocalVersion();
                UI(delegate
                {
                    bar.Style = ProgressBarStyle.Blocks; bar.Value = 0;
                    status.Text = "Update failed: " + ex.Message + (installed != null ? "  (you can still play " + installed + ")" : "");
                    play.Enabled = installed != null;
                });
            }
            finally { busy = false; }
        }

        /// <summary>
        /// The trailing backslash stops "...\Game" matching a process under "...\Game.new".
        /// MainModule can throw for processes this user cannot inspect; those are skipped.
        /// </summary>
        private static bool IsGameRunning(string dir)
        {
            // Only count processes whose image lies inside this install's folder.
            string wanted = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
            foreach (string name in new[] { "RacingGame-Win64-Shipping", "RacingGame" })
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    try { if (p.MainModule.FileName.StartsWith(wanted, StringComparison.OrdinalIgnoreCase)) return true; }
                    catch {}
                }
            return false;
        }

        private void OnPlay()
        {
            if (busy) return;
            string exe = FindGameExe();
            if (exe == null) { status.Text = "The game isn't installed yet."; return; }
            // Prefers the Shipping exe under RacingGame\Binaries\Win64 next to the found exe, and
            // otherwise starts the found exe.
            string shipping = Path.Combine(Path.GetDirectoryName(exe), "RacingGame\\Binaries\\Win64\\RacingGame-Win64-Shipping.exe");
            if (File.Exists(shipping)) exe = shipping;
            try
            {
                Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true });
                // Runs only when busy is false, so closing here never prompts.
                Close();
            }
            catch (Exception ex) { status.Text = "Couldn't start the game: " + ex.Message; }
        }

        /// <summary>
        /// Calls are dropped once the form is disposed; BeginInvoke does not wait, and marshalling
        /// errors during shutdown are ignored.
        /// </summary>
        private void UI(MethodInvoker a)
        {
            if (IsDisposed) return;
            try { if (InvokeRequired) BeginInvoke(a); else a(); } catch {}
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Asks only when the user closes while busy; other close reasons go through at once.
            if (busy && e.CloseReason == CloseReason.UserClosing
                && MessageBox.Show(this, "An update is in progress. Quit anyway?", "Apex Racing", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            { e.Cancel = true; return; }
            base.OnFormClosing(e);
        }
    }
}
