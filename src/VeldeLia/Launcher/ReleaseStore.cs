/*
 * Manages a launcher's on-disk release store: a root folder holding `versions` and `handshakes`
 * subfolders and a `state.json` journal. The constructor resolves and checks the root, creates the
 * folders and loads the state, falling back to the `.bak` copy if the main file will not parse.
 * `Accept` records the highest build seen, and `Stage` checks a downloaded ZIP against the
 * release's size and hash, extracts it into a uniquely named partial folder, renames that into
 * place and records it as pending. Paths are checked for reparse points before use, and
 * `Fingerprint`, `CanFallback` and `ValidAck` compare save-folder hashes and launch
 * acknowledgements.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using VeldeLia.Vehicles;

namespace VeldeLia.Launcher;
public sealed class ReleaseStore
{
    public readonly string Root;
    public readonly string Versions;
    public readonly string Handshakes;
    public static readonly JsonSerializerOptions Json = new() { IncludeFields = true, WriteIndented = true };
    /// <summary>
    /// Called by `Atomic` after the temporary file is flushed and before it replaces `state.json`;
    /// only `Save` passes it, not the envelope write in `Stage`.
    /// </summary>
    public Action? BeforeReplace;
    public LauncherState State { get; private set; }
    public ReleaseStore(string root)
    {
        Root = Path.GetFullPath(root);
        NoLinks(Root);
        Directory.CreateDirectory(Root);
        Versions = Path.Combine(Root, "versions");
        Handshakes = Path.Combine(Root, "handshakes");
        Directory.CreateDirectory(Versions);
        Directory.CreateDirectory(Handshakes);
        // State is loaded once here, and later `Save` calls write this in-memory object back.
        State = Read();
    }
    private LauncherState Read()
    {
        string path = Path.Combine(Root, "state.json");
        NoLinks(path); NoLinks(path + ".bak");
        // A missing journal means a fresh store, so default state is returned.
        if (!File.Exists(path)) return new();
        try { return Parse(path); }
        catch
        {
            // Fails rather than starting blank, so that neither file is lost; if the backup also
            // fails to parse, that exception propagates.
            if (!File.Exists(path + ".bak")) throw new IOException("Launcher state unreadable; retain files for recovery");
            var recovered = Parse(path + ".bak");
            // The flag blocks `Accept` until it is cleared.
            recovered.recoveryRequired = true;
            return recovered;
        }
    }
    private static LauncherState Parse(string path)
    {
        // The size is checked before reading, so a journal over 524288 bytes is never loaded into
        // memory.
        if (new FileInfo(path).Length > 512 * 1024) throw new IOException("Launcher state too large");
        return JsonSerializer.Deserialize<LauncherState>(File.ReadAllText(path), Json) ?? throw new IOException("Launcher state empty");
    }
    public void Save()
    {
        NoLinks(Root);
        Atomic(Path.Combine(Root, "state.json"), JsonSerializer.Serialize(State, Json), BeforeReplace);
    }
    /// <summary>
    /// Writes `path.tmp`, forces it to disk with `Flush(true)`, then `File.Replace` swaps it in and
    /// keeps the previous contents as `path.bak`, which `Read` falls back to; the first write uses
    /// `Move`, so no backup exists until the second save.
    /// </summary>
    public static void Atomic(string path, string value, Action? beforeReplace = null)
    {
        var temporary = path + ".tmp";
        NoLinks(path); NoLinks(temporary); NoLinks(path + ".bak");
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            stream.Write(bytes);
            stream.Flush(true);
        }
        beforeReplace?.Invoke();
        if (File.Exists(path)) File.Replace(temporary, path, path + ".bak");
        else File.Move(temporary, path);
    }
    public void Accept(PlatformRelease release)
    {
        if (State.recoveryRequired) throw new IOException("Recovered launcher journal needs operator repair before new acquisition");
        // `&&` binds tighter than `||`. With highest build 120 and digest X: build 119 is refused,
        // 120 with X is accepted again, 120 with Y is refused, and 121 is accepted.
        if (release.build < State.highestBuild || release.build == State.highestBuild && release.digest != State.highestDigest)
            throw new IOException("Release downgrade or build identity reuse");
        // State changes in memory before `Save`, so if `Save` throws, memory already holds the new
        // values.
        State.highestBuild = release.build; State.highestDigest = release.digest; Save();
    }
    public string Stage(string zip, PlatformRelease release, string envelope, Func<bool> gameRunning)
    {
        // Checked again after extraction, because the game may start while unpacking runs.
        if (gameRunning()) throw new IOException("Close VeldeLia before installation");
        if (new FileInfo(zip).Length != release.bytes || PlatformReleaseData.FileHash(zip) != release.sha256)
            throw new IOException("Package checksum mismatch");
        // Build 42 with a hash starting `abcdef012345` gives `42-abcdef012345`; `VersionPath`
        // accepts only lowercase hex here.
        string folder = release.build + "-" + release.sha256[..12], destination = VersionPath(folder);
        if (Directory.Exists(destination)) throw new IOException("Immutable version already exists");
        // Staging sits beside the destination inside `versions`, so `Directory.Move` is a rename,
        // and the GUID keeps concurrent stages apart.
        string staging = destination + ".partial-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(staging);
        try
        {
            Extract(zip, staging, release);
            if (gameRunning()) throw new IOException("Game started during preparation; retry when closed");
            Atomic(Path.Combine(staging, "release.envelope"), envelope);
            Directory.Move(staging, destination);
            // Pending is recorded and saved only after the rename succeeds.
            State.pending = new InstalledRelease { folder = folder, envelope = envelope, build = release.build };
            Save();
            return destination;
        }
        catch { try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { } throw; }
    }
    public string VersionPath(string folder)
    {
        // The pattern admits no separators or dot segments, so a folder name read from state
        // cannot leave `versions`.
        if (folder == null || !Regex.IsMatch(folder, "^[0-9]+-[a-f0-9]{12}$")) throw new IOException("Invalid installed version");
        string path = Path.Combine(Versions, folder);
        NoLinks(path);
        return path;
    }
    public static void NoLinks(string path)
    {
        // Walks from the full path up to the volume root, checking each existing ancestor;
        // components that do not exist yet are skipped.
        for (string? current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
        {
            try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("Reparse points are not allowed"); }
            catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        }
    }
    private static string EntryPath(string name)
    {
        if (string.IsNullOrEmpty(name)) throw new IOException("Unsafe ZIP path");
        // Backslashes are normalised first, then absolute names, colons (drives and streams), NUL
        // characters and names over 240 characters are refused.
        name = name.Replace('\\', '/'); if (name.Length > 240 || name.StartsWith('/') || name.Contains(':') || name.Contains('\0')) throw new IOException("Unsafe ZIP path");
        var value = name.EndsWith('/') ? name[..^1] : name;
        // Each component is refused if it is empty (as in `a//b`), is `.` or `..`, ends in a dot
        // or space, contains control or reserved characters, or is a device name such as `con` or
        // `com1.txt`.
        foreach (var part in value.Split('/')) if (part.Length == 0 || part is "." or ".." || part.EndsWith('.') || part.EndsWith(' ') || part.Any(c => c < 32 || "<>\"|?*".Contains(c)) || Regex.IsMatch(part, "^(con|prn|aux|nul|com[0-9]|lpt[0-9])(\\.|$)", RegexOptions.IgnoreCase)) throw new IOException("Unsafe ZIP component");
        return value;
    }
    public static void Extract(string zip, string staging, PlatformRelease release)
    {
        NoLinks(staging);
        using var archive = ZipFile.OpenRead(zip);
        if (archive.Entries.Count > release.maxFiles) throw new IOException("ZIP file count exceeds signed limit");
        var names = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        long expected = 0;
        foreach (var e in archive.Entries)
        {
            string name = EntryPath(e.FullName);
            bool directory = e.FullName.EndsWith('/') || e.FullName.EndsWith('\\');
            // The high 16 bits of `ExternalAttributes` hold a Unix mode; only a regular file
            // (0x8000), a directory (0x4000) or no type passes, and 0x400 is the DOS reparse-point
            // bit.
            var type = e.ExternalAttributes >> 16 & 0xF000;
            // The case-insensitive dictionary refuses names that differ only by case, and
            // `checked` makes an overflowing sum of declared lengths throw `OverflowException`.
            if (type != 0 && type != 0x8000 && type != 0x4000 || (e.ExternalAttributes & 0x400) != 0 || !names.TryAdd(name, directory) || checked(expected += e.Length) > release.unpackedBytes) throw new IOException("Unsafe ZIP entry/expansion");
            if (directory && e.Length != 0) throw new IOException("ZIP directory contains bytes");
        }
        // Every ancestor prefix of each name must not be listed as a file; a file `bin` together
        // with `bin/game.exe` is refused.
        foreach (var item in names) { var p = item.Key; while (p.Contains('/')) { p = p[..p.LastIndexOf('/')]; if (names.TryGetValue(p, out var d) && !d) throw new IOException("ZIP file-directory collision"); } }
        long written = 0;
        byte[] buffer = new byte[65536];
        // The trailing separator stops a sibling such as `staging-x` from passing the prefix test.
        string root = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
        foreach (var entry in archive.Entries)
        {
            string destination = Path.GetFullPath(Path.Combine(staging, EntryPath(entry.FullName).Replace('/', Path.DirectorySeparatorChar)));
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("ZIP escaped staging");
            NoLinks(destination);
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')) Directory.CreateDirectory(destination);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!); NoLinks(destination);
                using var input = entry.Open();
                // `CreateNew` fails if the file already exists instead of overwriting it.
                using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                long entryWritten = 0;
                int read;
                while ((read = input.Read(buffer)) > 0)
                {
                    entryWritten += read; written += read;
                    // Declared lengths are not trusted: actual bytes are counted against both the
                    // entry length and the signed total.
                    if (entryWritten > entry.Length || written > release.unpackedBytes) throw new IOException("ZIP expansion exceeded signed limit");
                    output.Write(buffer, 0, read);
                }
                // Streams shorter than their declared length fail too.
                if (entryWritten != entry.Length) throw new IOException("ZIP entry truncated");
                output.Flush(true);
            }
        }
        // After extraction, the only check on `release.executable` is that it exists under
        // staging.
        if (!File.Exists(Path.Combine(staging, release.executable))) throw new IOException("Expected game executable missing");
    }
    public static string Fingerprint(string root)
    {
        root = Path.GetFullPath(root); NoLinks(root);
        // A missing save folder still yields a value, `PlatformReleaseData.Hash` of an empty
        // array.
        if (!Directory.Exists(root)) return PlatformReleaseData.Hash([]);
        var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        void Walk(string directory)
        {
            NoLinks(directory);
            // Ordinal sorting makes the hash independent of enumeration order, and subfolders are
            // recursed at their sorted position.
            foreach (var path in Directory.EnumerateFileSystemEntries(directory).OrderBy(p => p, StringComparer.Ordinal))
            {
                var attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Cannot fingerprint linked saves");
                if ((attributes & FileAttributes.Directory) != 0) { Walk(path); continue; }
                string relative = Path.GetRelativePath(root, path).Replace('\\', '/');
                // The relative path, a NUL, the length and another NUL precede each file's bytes
                // (e.g. `slot1/a.sav\01024\0`), so renaming a file or moving bytes between files
                // changes the hash.
                byte[] header = Encoding.UTF8.GetBytes(relative + "\0" + new FileInfo(path).Length + "\0");
                hash.AppendData(header);
                using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                var buffer = new byte[65536]; int read;
                while ((read = file.Read(buffer)) > 0) hash.AppendData(buffer, 0, read);
            }
        }
        try { Walk(root); return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant(); }
        finally { hash.Dispose(); }
    }
    /// <summary>
    /// Fallback requires the prior release to have an orderly healthy receipt for its own build,
    /// with the current save contract and the same normalised save root, whose fingerprint matches
    /// both the pre-launch and current fingerprints. A null `prior` fails the pattern.
    /// </summary>
    public static bool CanFallback(InstalledRelease? prior, LaunchAttempt attempt, string currentFingerprint) =>
        prior?.healthy is { orderly: true, saveContract: PlatformReleaseData.SaveContract } && prior.healthy.build == prior.build && Path.GetFullPath(prior.healthy.saveRoot) == Path.GetFullPath(attempt.saveRoot) &&
        prior.healthy.fingerprint == attempt.beforeFingerprint && currentFingerprint == attempt.beforeFingerprint;
    /// <summary>
    /// Binds the acknowledgement to this attempt by nonce, pid and build, and also requires a fully
    /// qualified save root, a digest-shaped catalog hash and a non-negative content version.
    /// </summary>
    public static bool ValidAck(HealthyReceipt? ack, LaunchAttempt attempt) =>
        ack != null && ack.nonce == attempt.nonce && ack.pid == attempt.pid && ack.build == attempt.build && ack.saveContract == PlatformReleaseData.SaveContract &&
        !string.IsNullOrEmpty(ack.saveRoot) && Path.IsPathFullyQualified(ack.saveRoot) && PlatformReleaseData.Digest(ack.catalogHash) && ack.contentVersion >= 0;
}
