/*
 * Runs the launcher's update and launch lifecycle. Check fetches and verifies a signed manifest,
 * Download and Install fetch and stage the package through the release store, and Play starts the
 * chosen build and waits for a handshake file before promoting it. Every user action goes through
 * Operation, which sets Busy, owns the single cancellation source, turns exceptions into Status
 * text and raises Changed before and after. Store.State is saved before the child starts, once its
 * process id is known, and after the outcome, so the next Play can inspect an interrupted attempt.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using VeldeLia.Vehicles;

namespace VeldeLia.Launcher;

/// <summary>Coordinates signed discovery, staged transactional switching, launch and recovery outside gameplay processes.</summary>
public sealed class LauncherController
{
    public readonly ReleaseStore Store;
    public readonly PlatformUpdateTrust Trust;
    public PlatformRelease? Available;
    public string? Envelope;
    public string Status = "Ready";
    public Action? Changed;
    public bool Busy;
    /// <summary>
    /// Exists only while an Operation runs; Cancel signals it, and Operation disposes and clears it
    /// in its finally block.
    /// </summary>
    CancellationTokenSource? cancellation;
    /// <summary>
    /// The game process started by Play, set back to null once it has exited.
    /// </summary>
    Process? child;
    /// <summary>
    /// Supplies the save directory when the current release has no healthy receipt; defaults to
    /// KnownSaveRoot.
    /// </summary>
    internal Func<string> SaveRootProvider = KnownSaveRoot;
    internal Action<ProcessStartInfo>? PrepareProcess;
    /// <summary>
    /// How long Play polls for the startup handshake before it marks the attempt failed.
    /// </summary>
    internal TimeSpan HealthTimeout = TimeSpan.FromSeconds(60);
    public LauncherController(string root, PlatformUpdateTrust trust) { Store = new(root); Trust = trust; Status = trust.Usable ? "Ready to check" : "Automatic updates disabled. Configure operator public trust before bootstrap."; }
    /// <summary>Returns true while the launched child, a game process or the game's guard is active.</summary>
    public bool GameRunning()
    {
        // Checks in order: this launcher's own child, any process with that name, then the game's
        // named mutex.
        if (child is not null && !child.HasExited) return true;
        try
        {
            if (Process.GetProcessesByName("ApexDragRacing").Length > 0) return true;
            using var guard = Mutex.OpenExisting("Local\\VeldeLia.Game");
            // WaitOne(0) returning false means another holder owns the mutex; if acquired here, it
            // is released at once. An abandoned mutex counts as not running.
            try { if (!guard.WaitOne(0)) return true; guard.ReleaseMutex(); } catch (AbandonedMutexException) { return false; }
            return false;
        }
        catch (WaitHandleCannotBeOpenedException) { return false; }
        catch { return true; }
    }
    public async Task Check()
    {
        await Operation(async token => {
            using var net = new BoundedTransport(null);
            ApplyManifest(await net.Manifest(Trust, token));
        });
        // Auto-download runs only when trust allows it and the check left a release in Available.
        if (Trust.automaticDownload && Available is not null && !Busy) await Download();
    }
    internal void ApplyManifest(string envelope)
    {
        // The platform and the 0 passed here are the same in every Verify call in this class.
        var release = PlatformReleaseData.Verify(envelope, Trust, "windows-x64", 0);
        var current = Store.State.current; var currentDigest = current is null ? null : PlatformReleaseData.Verify(current.envelope, Trust, "windows-x64", 0).digest;
        // Compares against the installed build and the highest build and digest the store has
        // recorded. The current envelope is re-verified only to obtain its digest.
        var update = PlatformReleaseData.HasUpdate(release, current?.build ?? 0, Store.State.highestBuild, Store.State.highestDigest, currentDigest);
        // Only a build at or above the recorded highest is accepted.
        if (release.build >= Store.State.highestBuild) Store.Accept(release);
        Available = update ? release : null;
        Envelope = update ? envelope : null;
        Status = update ? $"Build {release.build} available" : "VeldeLia is up to date.";
    }
    /// <summary>
    /// For example, build 42 maps to package-42.zip under Store.Root.
    /// </summary>
    public string? Package => Available is null ? null : Path.Combine(Store.Root, "package-" + Available.build + ".zip");
    public async Task Download() => await Operation(async token =>
    {
        if (Available is null) throw new IOException("Check for a signed release first");
        using var net = new BoundedTransport(null);
        // The progress callback rewrites Status and raises Changed. Render marshals to the UI
        // thread if needed.
        await net.Download(Available, Trust, Package!, done => { Status = "Downloading " + done + " / " + Available.bytes; Changed?.Invoke(); }, token);
        Status = "Download verified; install when game is closed";
    });
    /// <summary>
    /// Does nothing while a child game exists, so the health wait and the exit wait in Play cannot
    /// be cancelled from here.
    /// </summary>
    public void Cancel() { if (child is null) cancellation?.Cancel(); }
    public async Task Install() => await Operation(async token =>
    {
        if (Available is null || !File.Exists(Package)) throw new IOException("Download the release first");
        // GameRunning is passed as a callback so Stage can query the game state itself.
        await Task.Run(() => Store.Stage(Package!, Available, Envelope!, GameRunning), token);
        Status = "Verified version staged. Choose Play.";
    });
    async Task Operation(Func<CancellationToken, Task> action)
    {
        // A second call while Busy returns without running its action or changing Status.
        if (Busy) return; Busy = true; cancellation = new(); Changed?.Invoke();
        try { await action(cancellation.Token); }
        catch (OperationCanceledException) { Status = "Cancelled; existing game preserved"; }
        catch (Exception e) { Status = e.Message; }
        finally { Busy = false; cancellation.Dispose(); cancellation = null; Changed?.Invoke(); }
    }
    public async Task Play()
    {
        // Checked here so the user gets a message; Operation alone would return silently.
        if (Busy || GameRunning()) { Status = "VeldeLia is already running or launcher is busy"; Changed?.Invoke(); return; }
        await Operation(async token =>
        {
            var state = Store.State;
            // A staged pending release takes precedence over the current one.
            var release = state.pending ?? state.current ?? throw new IOException("No verified version installed. Download a signed bootstrap package.");
            var verified = PlatformReleaseData.Verify(release.envelope, Trust, "windows-x64", 0);
            // The build inside the signed envelope must match the build recorded in state.
            if (verified.build != release.build) throw new IOException("Installed release identity changed");
            // Refuses to launch while the process recorded by an earlier attempt may still be
            // alive.
            if (state.attempt is not null && !AttemptExited(state.attempt)) throw new IOException("Previous launch is still active or cannot be inspected");
            // Recovery is a launcher transaction: clear a failed candidate before the
            // next process starts, never from inside the candidate game.
            if (state.attempt is not null && ReleaseStore.CanFallback(state.current, state.attempt, ReleaseStore.Fingerprint(state.attempt.saveRoot))) { state.pending = null; release = state.current!; verified = PlatformReleaseData.Verify(release.envelope, Trust, "windows-x64", 0); }
            // Cleared only after the fallback decision above has used it.
            state.attempt = null;
            var saveRoot = state.current?.healthy?.saveRoot ?? SaveRootProvider();
            var before = ReleaseStore.Fingerprint(saveRoot);
            // The nonce is 32 random bytes as 64 lowercase hex characters. It is passed to the
            // game and names both handshake files.
            var attempt = new LaunchAttempt { folder = release.folder, build = release.build, nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(), saveRoot = saveRoot, beforeFingerprint = before, started = DateTime.UtcNow };
            state.attempt = attempt; Store.Save();
            var executable = Path.Combine(Store.VersionPath(release.folder), verified.executable);
            ReleaseStore.NoLinks(executable);
            var start = new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(executable)! };
            start.ArgumentList.Add("-apex-launch-nonce"); start.ArgumentList.Add(attempt.nonce); PrepareProcess?.Invoke(start);
            child = Process.Start(start) ?? throw new IOException("Game process did not start");
            attempt.pid = child.Id; Store.Save();
            // The game is expected to write <nonce>.json into Store.Handshakes.
            HealthyReceipt? receipt = null; var deadline = DateTime.UtcNow + HealthTimeout; var health = Path.Combine(Store.Handshakes, attempt.nonce + ".json");
            // Polls every 100 ms until a valid receipt arrives, the child exits or the deadline
            // passes.
            while (!child.HasExited && DateTime.UtcNow < deadline)
            {
                if (File.Exists(health)) try
                    {
                        // Receipts over 16384 bytes are rejected.
                        ReleaseStore.NoLinks(health); if (new FileInfo(health).Length > 16384) throw new IOException("Health receipt too large");
                        var value = JsonSerializer.Deserialize<HealthyReceipt>(File.ReadAllText(health), ReleaseStore.Json);
                        // A receipt counts only if ValidAck matches it to this attempt and its
                        // save root resolves to the same full path.
                        if (ReleaseStore.ValidAck(value, attempt) && Path.GetFullPath(value!.saveRoot) == Path.GetFullPath(saveRoot)) { receipt = value; break; }
                    }
                    catch (IOException) { } catch (JsonException) { }
                await Task.Delay(100, token);
            }
            // The release becomes current, and the old current becomes previous, only when the
            // folders differ. Pending is cleared either way.
            if (receipt is not null) { if (state.current?.folder != release.folder) { state.previous = state.current; state.current = release; } state.pending = null; release.healthy = receipt; Store.Save(); Status = "VeldeLia running"; }
            else { attempt.failed = true; Store.Save(); Status = "Startup not acknowledged. Wait for exit, then retry or use a compatible fallback."; }
            Changed?.Invoke();
            // Waits with the default token, so nothing interrupts the wait for exit.
            await child.WaitForExitAsync(default);
            // An orderly shutdown is reported through a second file, <nonce>.closed.json, with the
            // same size limit.
            var orderlyReceipt = false; var closedPath = Path.Combine(Store.Handshakes, attempt.nonce + ".closed.json");
            try
            {
                ReleaseStore.NoLinks(closedPath);
                if (File.Exists(closedPath) && new FileInfo(closedPath).Length <= 16384)
                {
                    var final = JsonSerializer.Deserialize<HealthyReceipt>(File.ReadAllText(closedPath), ReleaseStore.Json);
                    orderlyReceipt = ReleaseStore.ValidAck(final, attempt) && final!.orderly && Path.GetFullPath(final.saveRoot) == Path.GetFullPath(saveRoot);
                }
            }
            catch { }
            // Only when both receipts are valid is the receipt marked orderly and given the save
            // root's fingerprint taken after exit.
            if (receipt is not null && orderlyReceipt) { receipt.orderly = true; receipt.fingerprint = ReleaseStore.Fingerprint(saveRoot); Store.Save(); }
            // Without a startup receipt, CanFallback decides using a fresh fingerprint. Clearing
            // pending makes the next Play use the current release.
            if (receipt is null && ReleaseStore.CanFallback(state.current, attempt, ReleaseStore.Fingerprint(saveRoot))) { state.pending = null; Status = "Candidate failed; prior compatible version retained. Choose Play to retry prior version."; }
            else if (receipt is null) Status = "Candidate failed. Saved state changed or no prior healthy receipt: retry/repaired update required.";
            // The attempt is cleared only after the process has exited.
            state.attempt = null; Store.Save(); child.Dispose(); child = null;
        });
    }
    /// <summary>
    /// A pid of 0 or less means none was recorded, so GameRunning decides. An ArgumentException
    /// from GetProcessById means no such process, counted as exited; any other error counts as not
    /// exited.
    /// </summary>
    bool AttemptExited(LaunchAttempt attempt) { try { if (attempt.pid <= 0) return !GameRunning(); using var process = Process.GetProcessById(attempt.pid); return process.HasExited; } catch (ArgumentException) { return true; } catch { return false; } }
    public static string LauncherRoot() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VeldeLiaLauncher");
    public static string KnownSaveRoot() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "DefaultCompany", "Apex-Unity");
}
