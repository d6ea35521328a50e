/*
 * Exercises the launcher's controller, store and window against releases published into the shared
 * stub folder, along with direct checks of the verification, update, JSON and store rules. Publish
 * runs the publish script and reads back the trust.json it writes. That file carries the public
 * key a controller needs to accept the published build. Installed runs Check, Download and Install
 * in that order. The rule tests at the end call PlatformReleaseData, ContentJson and ReleaseStore
 * without any window or server.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VeldeLia.Launcher;
using VeldeLia.Vehicles;
using Xunit;

namespace Launchers.Tests;

/// <summary>The VeldeLia launcher's jobs through LauncherController and LauncherWindow against the stand-in release server.</summary>
public class VeldeLiaTests
{
    static string Www => Path.Combine(Home.Stubs, "www", "veldelia");

    /// <summary>Publishes build N and reads the trust.json that the publisher wrote for the launcher.</summary>
    static PlatformUpdateTrust Publish(int build, bool automaticDownload = false)
    {
        // Without automaticDownload the third argument is an empty string.
        Home.Publish("veldelia", build.ToString(), automaticDownload ? "auto" : "");
        // trust.json is read only after publishing because the publish script rewrites it.
        return JsonSerializer.Deserialize<PlatformUpdateTrust>(File.ReadAllText(Path.Combine(Home.Stubs, "trust.json")), ReleaseStore.Json)!;
    }
    static LauncherController Controller(Home home, PlatformUpdateTrust trust) =>
        new(LauncherController.LauncherRoot(), trust) { SaveRootProvider = () => Path.Combine(home.Dir, "AppData", "LocalLow", "DefaultCompany", "Apex-Unity") };
    static async Task<LauncherController> Installed(Home home, int build)
    {
        var controller = Controller(home, Publish(build));
        // The three steps must run in this order: Install needs the verified package that Download
        // leaves at controller.Package.
        await controller.Check(); await controller.Download(); await controller.Install();
        Assert.Equal("Verified version staged. Choose Play.", controller.Status);
        return controller;
    }
    /// <summary>
    /// The envelope is the base64 payload plus a PKCS#1 SHA-256 signature over those exact bytes,
    /// under the given keyId.
    /// </summary>
    static string Sign(RSA key, string keyId, byte[] payload) =>
        JsonSerializer.Serialize(new { keyId, payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });

    [Fact]
    public async Task CheckOffersSignedBuildAndRefusesOtherKeyAndLowerBuild()
    {
        using var home = new Home();
        var controller = Controller(home, Publish(2));
        await controller.Check();
        Assert.Equal("Build 2 available", controller.Status);
        Assert.Equal(2, controller.Available!.build);
        string manifest = Path.Combine(Www, "manifest.json");
        // The payload is taken unchanged from the published manifest, so only the signing key and
        // keyId differ in the rewrite below.
        var payload = Convert.FromBase64String(JsonDocument.Parse(File.ReadAllText(manifest)).RootElement.GetProperty("payload").GetString()!);
        // Re-signing with a freshly generated key and a different keyId must be refused as a bad
        // signature.
        using (var other = new RSACryptoServiceProvider(2048)) File.WriteAllText(manifest, Sign(other, "stand-in", payload));
        await controller.Check();
        Assert.Equal("Release signature rejected", controller.Status);
        // Publishing build 1 after this controller has seen build 2 must be refused as a
        // downgrade.
        Publish(1);
        await controller.Check();
        Assert.Equal("Release downgrade rejected", controller.Status);
    }

    [Fact]
    public async Task DownloadVerifiesTheArtifactAndCancelKeepsTheGame()
    {
        using var home = new Home();
        // With automaticDownload the check downloads right away; Cancel stops that download.
        var controller = Controller(home, Publish(1, automaticDownload: true));
        // Changed fires on status updates. Cancelling at the first "Downloading " status
        // interrupts the download that Check started.
        controller.Changed = () => { if (controller.Status.StartsWith("Downloading ")) controller.Cancel(); };
        await controller.Check();
        Assert.Equal("Cancelled; existing game preserved", controller.Status);
        Assert.Equal(1, controller.Available!.build);
        // A cancelled download leaves no package file behind.
        Assert.False(File.Exists(controller.Package));
        controller.Changed = null;
        await controller.Download();
        Assert.Equal("Download verified; install when game is closed", controller.Status);
        // The downloaded file's hash must equal the sha256 in the signed release.
        Assert.Equal(controller.Available!.sha256, PlatformReleaseData.FileHash(controller.Package!));
        // Leave a build published that the start command's launcher does not download by itself.
        Publish(1);
    }

    [Fact]
    public async Task InstallStagesTheVersionAndRefusesEscapingEntries()
    {
        using var home = new Home();
        var controller = await Installed(home, 1);
        var pending = controller.Store.State.pending!;
        Assert.Equal(1, pending.build);
        // Staging unpacks the executable into the version folder that pending names.
        Assert.True(File.Exists(Path.Combine(controller.Store.VersionPath(pending.folder), "ApexDragRacing.exe")));
        string zip = Path.Combine(home.Dir, "escape.zip"), staging = Path.Combine(home.Dir, "staging");
        // The second entry's name climbs out of the target folder with "../".
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create)) foreach (var name in new[] { "ApexDragRacing.exe", "../escaped.txt" }) using (var entry = new StreamWriter(archive.CreateEntry(name).Open())) entry.Write(name);
        Directory.CreateDirectory(staging);
        var release = new PlatformRelease { maxFiles = 10, unpackedBytes = 1000, executable = "ApexDragRacing.exe" };
        Assert.Equal("Unsafe ZIP component", Assert.Throws<IOException>(() => ReleaseStore.Extract(zip, staging, release)).Message);
        // Neither the escaping file nor the valid first entry is left behind.
        Assert.False(File.Exists(Path.Combine(home.Dir, "escaped.txt")) || File.Exists(Path.Combine(staging, "ApexDragRacing.exe")));
        // The game starting during preparation fails the install, and no partial folder stays.
        var store = new ReleaseStore(Path.Combine(home.Dir, "store")); int checks = 0;
        // The callback returns false on its first call and true from then on, because checks++ >
        // 0. The game is therefore seen as started partway through preparation.
        Assert.Equal("Game started during preparation; retry when closed", Assert.Throws<IOException>(() => store.Stage(controller.Package!, controller.Available!, controller.Envelope!, () => checks++ > 0)).Message);
        // The failed stage leaves the versions folder empty.
        Assert.Empty(Directory.GetFileSystemEntries(store.Versions));
    }

    [Fact]
    public async Task PlayPromotesTheHealthyBuildAndFallsBackFromASilentCandidate()
    {
        using var home = new Home();
        var controller = await Installed(home, 1);
        await controller.Play();
        Assert.Equal("VeldeLia running", controller.Status);
        var state = controller.Store.State;
        // A successful Play promotes build 1 with an orderly healthy receipt and clears pending
        // and attempt.
        Assert.True(state.current?.build == 1 && state.current.healthy is { orderly: true } && state.pending is null && state.attempt is null);
        // This new controller shares the launcher root, so build 1 stays current while build 2 is
        // staged as pending.
        controller = await Installed(home, 2);
        // Without its nonce the stand-in game starts and exits without acknowledging.
        controller.PrepareProcess = start => start.Arguments = "";
        await controller.Play();
        Assert.Equal("Candidate failed; prior compatible version retained. Choose Play to retry prior version.", controller.Status);
        state = controller.Store.State;
        // The failed candidate is dropped: build 1 stays current and nothing is left pending or
        // mid-attempt.
        Assert.True(state.current?.build == 1 && state.pending is null && state.attempt is null);
    }

    [Fact]
    public void WindowRefusesClosingWhileBusy()
    {
        using var home = new Home();
        // A default trust isn't enabled, and the window opens with the disabled message.
        var controller = Controller(home, new PlatformUpdateTrust());
        var window = Ui.Start(() => new LauncherWindow(controller));
        Assert.Equal("Automatic updates disabled. Configure operator public trust before bootstrap.", Ui.On(window, () => Ui.Field<Label>(window, "status").Text));
        // While Busy is set, closing the window is refused. The window stays visible and the
        // status explains why.
        controller.Busy = true;
        Ui.Close(window);
        Assert.True(Ui.On(window, () => window.Visible));
        Assert.Equal("Keep the launcher open until VeldeLia exits.", Ui.On(window, () => Ui.Field<Label>(window, "status").Text));
        // Clearing Busy lets the final Close go through.
        controller.Busy = false;
        Ui.Close(window);
    }

    /// <summary>Program.Main as the exe runs it, with the trust.json beside the test assembly; the window it opens.</summary>
    static Form RunMain(string? trust, out Thread thread)
    {
        // The test needs a trust.json beside the test assembly. Its content is saved here and
        // written back after the wait, whether or not a window appeared.
        string path = Path.Combine(AppContext.BaseDirectory, "trust.json"), saved = File.ReadAllText(path);
        if (trust is null) File.Delete(path); else File.WriteAllText(path, trust);
        // Main is non-public, so it is found by reflection.
        var main = typeof(LauncherController).Assembly.GetType("VeldeLia.Launcher.Program")!.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!;
        // Main runs its own message loop, so it gets a background thread of its own, with an empty
        // argument array.
        thread = new Thread(() => main.Invoke(null, [new string[0]])) { IsBackground = true };
        thread.Start();
        Form? shown = null;
        // The test waits up to 300 times 100 ms, about 30 seconds, for any visible open form.
        for (int i = 0; i < 300 && shown is null; i++) { Thread.Sleep(100); shown = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible); }
        File.WriteAllText(path, saved);
        return shown ?? throw new Xunit.Sdk.XunitException("no window opened");
    }

    [Fact]
    public void StartShowsMissingTrustAndDisablesCheckWithoutTrust()
    {
        using var home = new Home();
        var box = RunMain(null, out var thread);
        Assert.Equal("VeldeLia Launcher", Ui.On(box, () => box.Text));
        Assert.IsNotType<LauncherWindow>(box);
        // The message box shows the missing file's error.
        Assert.Contains(box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic), field => field.GetValue(box) is string text && text.Contains("trust.json"));
        Ui.Close(box);
        // The next Main may take the instance mutex once this one has ended.
        Assert.True(thread.Join(10000));
        // With enabled false, Main opens the normal window instead of the error box.
        var window = RunMain("{ \"enabled\": false }", out thread);
        Assert.IsType<LauncherWindow>(window);
        Assert.StartsWith("Automatic updates disabled.", Ui.On(window, () => Ui.Field<Label>(window, "status").Text));
        // With updates disabled, the check button is turned off.
        Assert.False(Ui.On(window, () => Ui.Field<Button>(window, "check").Enabled));
        Ui.Close(window);
        Assert.True(thread.Join(10000));
    }

    [Fact]
    public void SelfTestPassesAndPlayerVerificationIsRefused()
    {
        string exe = Path.Combine(AppContext.BaseDirectory, "VeldeLia.Launcher.exe");
        // The built launcher is run under mono twice: --self-test must exit with 0, and
        // --verify-players with 2.
        Home.Run(0, "mono", '"' + exe + "\" --self-test");
        Home.Run(2, "mono", '"' + exe + "\" --verify-players");
    }

    // Rules the jobs rest on.

    [Fact]
    public void VerifyChecksPlatformFieldsForAndroid()
    {
        using var key = new RSACryptoServiceProvider(2048);
        var parameters = key.ExportParameters(false);
        var trust = new PlatformUpdateTrust { enabled = true, manifestUrl = "https://releases.test/manifest.json", keyId = "k", modulus = Convert.ToBase64String(parameters.Modulus), exponent = Convert.ToBase64String(parameters.Exponent), allowedOrigins = ["https://releases.test"] };
        // extra is spliced in just before the closing brace, so each call adds fields to the same
        // base Android payload.
        string Payload(string extra) => "{\"schemaVersion\":1,\"platform\":\"android\",\"channel\":\"direct\",\"build\":3,\"version\":\"3\",\"artifactUrl\":\"https://releases.test/a.apk\",\"bytes\":10,\"sha256\":\"" + new string('a', 64) + "\",\"saveContract\":1,\"contentSchemas\":[1,2]" + extra + "}";
        // The final argument 2 is the same in all three Verify calls. Only the payload and the
        // platform change.
        var release = PlatformReleaseData.Verify(Sign(key, "k", Encoding.UTF8.GetBytes(Payload(",\"packageId\":\"com.veldelia.game\""))), trust, "android", 2);
        Assert.Equal("com.veldelia.game", release.packageId);
        // Adding maxFiles to the Android payload makes it invalid for Android.
        Assert.Equal("Invalid Android release", Assert.Throws<InvalidDataException>(() => PlatformReleaseData.Verify(Sign(key, "k", Encoding.UTF8.GetBytes(Payload(",\"packageId\":\"com.veldelia.game\",\"maxFiles\":1"))), trust, "android", 2)).Message);
        // An Android release verified against windows-x64 is refused as incompatible.
        Assert.Equal("Incompatible release", Assert.Throws<InvalidDataException>(() => PlatformReleaseData.Verify(Sign(key, "k", Encoding.UTF8.GetBytes(Payload(",\"packageId\":\"com.veldelia.game\""))), trust, "windows-x64", 2)).Message);
        // Allows refuses both a host with extra text after the allowed host and the same host over
        // http.
        Assert.False(trust.Allows("https://releases.test.evil/a.apk") || trust.Allows("http://releases.test/a.apk"));
    }

    [Fact]
    public void HasUpdateRefusesReusedBuildsAndDowngrades()
    {
        var release = new PlatformRelease { build = 5, digest = "five" };
        // A release whose build 5 and digest match what was passed reports an update against 4.
        // When the second argument is already 5, there is nothing to update.
        Assert.True(PlatformReleaseData.HasUpdate(release, 4, 5, "five", "four"));
        Assert.False(PlatformReleaseData.HasUpdate(release, 5, 5, "five", "five"));
        // The same build with another digest counts as a reused identity. A higher value in the
        // third argument makes release 5 a downgrade.
        Assert.Equal("Release build identity reused", Assert.Throws<InvalidDataException>(() => PlatformReleaseData.HasUpdate(release, 4, 5, "other")).Message);
        Assert.Equal("Release downgrade rejected", Assert.Throws<InvalidDataException>(() => PlatformReleaseData.HasUpdate(release, 4, 6, "six")).Message);
        // SafeToInstall holds with all ten flags false and fails once the last flag is set.
        Assert.True(PlatformReleaseData.SafeToInstall(false, false, false, false, false, false, false, false, false, false));
        Assert.False(PlatformReleaseData.SafeToInstall(false, false, false, false, false, false, false, false, false, true));
    }

    [Fact]
    public void ContentJsonRefusesWhatStrictJsonForbids()
    {
        Assert.Equal(1L, ContentJson.Number(ContentJson.Object(ContentJson.Parse("{\"a\": 1}"), "a"), "a"));
        // Four rejections: a duplicate key, content after the root value, a number with a leading
        // zero, and nesting 18 levels deep.
        foreach (var (json, message) in new[] { ("{\"a\":1,\"a\":2}", "Duplicate JSON key"), ("{} {}", "Trailing JSON"), ("01", "JSON number required"), (new string('[', 18) + new string(']', 18), "Invalid JSON depth") })
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => ContentJson.Parse(json)).Message);
        Assert.Throws<InvalidDataException>(() => ContentJson.Object(ContentJson.Parse("{\"b\":1}"), "a"));
        // 1.0 is refused where an integer is read.
        Assert.Throws<InvalidDataException>(() => ContentJson.Number(ContentJson.Object(ContentJson.Parse("{\"a\":1.0}"), "a"), "a"));
    }

    [Fact]
    public void StoreRefusesDowngradesAndRecoversFromUnreadableState()
    {
        using var home = new Home();
        string root = Path.Combine(home.Dir, "store"), state = Path.Combine(root, "state.json");
        var store = new ReleaseStore(root);
        // Each Accept records the build and digest and raises the highest build.
        store.Accept(new PlatformRelease { build = 7, digest = "seven" });
        store.Accept(new PlatformRelease { build = 8, digest = "eight" });
        // A lower build is refused, and so is the current build with a different digest.
        Assert.Throws<IOException>(() => store.Accept(new PlatformRelease { build = 7, digest = "seven" }));
        Assert.Throws<IOException>(() => store.Accept(new PlatformRelease { build = 8, digest = "other" }));
        // A torn state.json makes the next store load state.json.bak. That file holds build 7 as
        // the highest and marks recovery as required.
        File.WriteAllText(state, "{ torn");
        var recovered = new ReleaseStore(root);
        Assert.True(recovered.State.recoveryRequired && recovered.State.highestBuild == 7);
        // While recovery is required, no new release is accepted.
        Assert.Equal("Recovered launcher journal needs operator repair before new acquisition", Assert.Throws<IOException>(() => recovered.Accept(new PlatformRelease { build = 9, digest = "nine" })).Message);
        File.Delete(state + ".bak");
        // With the backup gone as well, building the store throws instead of starting from empty.
        Assert.Equal("Launcher state unreadable; retain files for recovery", Assert.Throws<IOException>(() => new ReleaseStore(root)).Message);
    }
}
