/*
 * Checks the launcher from inside its own executable and counts failures rather than stopping at
 * the first one. Run makes a throwaway temp root and hands its Check and Reject helpers to
 * TransportSelfTest. It then signs a one-file ZIP release with a key generated for this run, and a
 * LauncherController applies, installs and plays that release. The controller is set to start this
 * same executable with --test-child, which lands in Child. Child writes the launch receipt, then
 * the closed receipt that the final state check depends on. Run deletes the temp root and only
 * then throws if any check failed.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VeldeLia.Vehicles;

namespace VeldeLia.Launcher;

/// <summary>
/// Runs the transport self-test, then one launch round trip through LauncherController with this
/// exe started as the game (--test-child).
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Both the trust's single allowed origin and the manifest and artifact URLs built below come
    /// from this value, so they all share one origin.
    /// </summary>
    const string Origin = "https://example.test";
    public static async Task Run()
    {
        // A GUID in the folder name gives each run its own root, so leftovers from another run
        // can't be mistaken for this run's state. The finally block below deletes it.
        string root = Path.Combine(Path.GetTempPath(), "veldelia-self-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
        int failed = 0;
        // Check records a failure and keeps going, so one bad check doesn't hide later ones. Run
        // reports the total at the end.
        void Check(bool ok, string name) { if (ok) return; failed++; Console.Error.WriteLine("FAILED: " + name); }
        // Reject passes only when the action throws, and any exception type counts as a refusal.
        // An action that completes normally is recorded as a failure.
        async Task Reject(Func<Task> action, string name) { try { await action(); Check(false, name + " was not refused"); } catch (Exception) { } }
        try
        {
            await TransportSelfTest.Run(root, new PlatformUpdateTrust { allowedOrigins = [Origin] }, Check, Reject);
            // The launch round trip: a key made for this run signs build 1, whose package is
            // staged and launched.
            using var rsa = new RSACryptoServiceProvider(2048);
            // Only the public half is exported into the trust. The private key stays in rsa and
            // signs the payload further down.
            var key = rsa.ExportParameters(false);
            var trust = new PlatformUpdateTrust { enabled = true, manifestUrl = Origin + "/manifest.json", keyId = "self-test", modulus = Convert.ToBase64String(key.Modulus), exponent = Convert.ToBase64String(key.Exponent), allowedOrigins = [Origin] };
            byte[] game = Encoding.UTF8.GetBytes("self-test game"), package;
            using (var memory = new MemoryStream())
            {
                // The archive holds exactly one entry, named as the payload's executable. That is
                // why the payload declares maxFiles = 1 and unpackedBytes equal to the game bytes'
                // length.
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create)) using (var entry = zip.CreateEntry("ApexDragRacing.exe").Open()) entry.Write(game, 0, game.Length);
                package = memory.ToArray();
            }
            // bytes and sha256 are computed from the same package array that is written to
            // controller.Package later, so the staged file matches what the signed payload
            // promises.
            var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { schemaVersion = 1, platform = "windows-x64", channel = "direct", build = 1, version = "1.0.0", artifactUrl = Origin + "/package-1.zip", bytes = package.LongLength, sha256 = PlatformReleaseData.Hash(package), saveContract = 1, contentSchemas = new[] { 1, 2 }, executable = "ApexDragRacing.exe", unpackedBytes = game.LongLength, maxFiles = 1 }));
            // The signature covers the exact payload bytes, which travel base64-encoded. The
            // verifier therefore checks these bytes and not a re-serialized copy of the JSON.
            var envelope = JsonSerializer.Serialize(new { keyId = trust.keyId, payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });
            string saves = Path.Combine(root, "saves"), self = typeof(SelfTest).Assembly.Location;
            var controller = new LauncherController(Path.Combine(root, "launcher"), trust) { SaveRootProvider = () => saves, HealthTimeout = TimeSpan.FromSeconds(30) };
            // These values go in the order Child reads them: --test-child, then the handshakes
            // folder, the build number and the save root. Child takes the nonce from
            // -apex-launch-nonce, which is not among these values.
            controller.PrepareProcess = start => { start.FileName = self; foreach (var value in new[] { "--test-child", controller.Store.Handshakes, "1", saves }) start.ArgumentList.Add(value); };
            // The manifest is applied first because controller.Package is only used after it. The
            // package is then written straight to that path instead of being downloaded.
            controller.ApplyManifest(envelope);
            File.WriteAllBytes(controller.Package!, package);
            await controller.Install();
            // Install alone leaves build 1 in pending. It only becomes current after a launch.
            Check(controller.Store.State.pending?.build == 1, "install stages build 1: " + controller.Status);
            await controller.Play();
            var state = controller.Store.State;
            // Play must promote the build and clear the pending and attempt records. Promotion
            // counts only with a receipt that is both healthy and orderly for build 1.
            Check(state.current?.build == 1 && state.current.healthy is { orderly: true, build: 1 } && state.pending is null && state.attempt is null, "launch promotes build 1 with an orderly healthy receipt: " + controller.Status);
        }
        finally { try { Directory.Delete(root, true); } catch (IOException) { } }
        // This runs after cleanup, so a failing run still removes its temp folder before reporting
        // how many checks failed.
        if (failed > 0) throw new InvalidOperationException(failed + " self-test checks failed");
        Console.WriteLine("Self-test passed");
    }
    /// <summary>
    /// The stand-in game: --test-child handshakes build saveRoot, with the launcher's
    /// -apex-launch-nonce. It acknowledges the launch, stays up briefly so the launcher sees it
    /// running, then records an orderly close.
    /// </summary>
    public static void Child(string[] args)
    {
        // The three arguments after --test-child are the handshakes folder, the build and the save
        // root, in the order PrepareProcess appended them.
        int at = Array.IndexOf(args, "--test-child");
        string nonce = args[Array.IndexOf(args, "-apex-launch-nonce") + 1], handshakes = args[at + 1];
        // catalogHash is derived from the nonce bytes, so each launch produces a different value.
        var receipt = new HealthyReceipt { pid = Process.GetCurrentProcess().Id, nonce = nonce, build = int.Parse(args[at + 2]), saveContract = 1, saveRoot = args[at + 3], catalogHash = PlatformReleaseData.Hash(Encoding.UTF8.GetBytes(nonce)), contentVersion = 0 };
        // The first receipt is written before orderly is set. It tells the launcher that the
        // process has started.
        ReleaseStore.Atomic(Path.Combine(handshakes, nonce + ".json"), JsonSerializer.Serialize(receipt, ReleaseStore.Json));
        // Staying up for two seconds lets the launcher see the process running before it exits.
        Thread.Sleep(2000);
        receipt.orderly = true;
        // The same receipt, now with orderly set, goes under <nonce>.closed.json. Run's final
        // check requires that orderly close.
        ReleaseStore.Atomic(Path.Combine(handshakes, nonce + ".closed.json"), JsonSerializer.Serialize(receipt, ReleaseStore.Json));
    }
}
