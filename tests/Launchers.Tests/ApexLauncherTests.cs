/*
 * Drives the real launcher form end to end, one fresh Home per test. Each test publishes versions
 * with the publish script, then starts the form on its own UI thread with the update server URL
 * passed through APEX_UPDATE_SERVER. Assertions wait on the status label text. Private members
 * such as OnPlay, MoveInstall, CompareVersions, JsonString and JsonNumber are reached by
 * reflection through Ui.Call. A loopback URL on port 9 is the address these tests expect to find
 * unreachable, and it drives the offline paths.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Launchers.Tests;

/// <summary>ApexLauncher's jobs through the real LauncherForm against the stand-in update server.</summary>
public class ApexLauncherTests
{
    /// <summary>
    /// The form type is loaded by name, so the tests need no compile-time reference to the
    /// launcher. With throwOnError true, a missing assembly fails as soon as this class is
    /// initialised.
    /// </summary>
    static readonly Type FormType = Type.GetType("ApexLauncher.LauncherForm, ApexLauncher", true)!;
    /// <summary>
    /// Publish writes into this folder, and every test shares it, so what one test leaves here is
    /// what the next one reads.
    /// </summary>
    static string Www => Path.Combine(Home.Stubs, "www", "apex");

    static Form Start(string server = "http://127.0.0.1:18080")
    {
        // The variable is process-wide, so each Start replaces the server URL set by the previous
        // one.
        Environment.SetEnvironmentVariable("APEX_UPDATE_SERVER", server);
        // The second argument to CreateInstance allows a non-public constructor.
        return Ui.Start(() => (Form)Activator.CreateInstance(FormType, true));
    }
    static void Status(Form form, string expected) => Ui.WaitText(form, "status", text => text == expected, '"' + expected + '"');
    static bool Playable(Form form) => Ui.On(form, () => Ui.Field<Button>(form, "play").Enabled);

    /// <summary>Chooses the install folder as the folder dialog would, and installs the published version.</summary>
    static string Install(Home home, string version)
    {
        // Writing installdir.txt under the data root before the form starts takes the place of the
        // folder dialog. The form then installs into that folder on its own.
        string dir = Path.Combine(home.Dir, "games", "Apex Racing"), root = Path.Combine(home.Data, "ApexRacing");
        Directory.CreateDirectory(root); File.WriteAllText(Path.Combine(root, "installdir.txt"), dir);
        Home.Publish("apex", version);
        var form = Start();
        // The install counts as done only once the ready message for this exact version appears.
        // Closing earlier could interrupt it.
        Status(form, "Installed version " + version + ". Ready to race!");
        Ui.Close(form);
        return dir;
    }

    [Fact]
    public void DownloadsAndInstallsThenRefusesCorruptedUpdate()
    {
        using var home = new Home();
        string dir = Install(home, "1.0.0");
        Assert.True(File.Exists(Path.Combine(dir, "Game", "RacingGame.exe")));
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(dir, "version.txt")));
        Home.Publish("apex", "1.0.1");
        string json = Path.Combine(Www, "version.json");
        // Overwriting the published sha256 with a value that cannot match the archive makes the
        // download fail verification. The archive itself is untouched.
        File.WriteAllText(json, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(json), "\"sha256\": \"[0-9a-f]+\"", "\"sha256\": \"" + new string('0', 64) + "\""));
        var form = Start();
        Status(form, "Update failed: the download was corrupted - please try again.  (you can still play 1.0.0)");
        Assert.True(Playable(form));
        // After the refused update, no Game.new folder is left behind.
        Assert.False(Directory.Exists(Path.Combine(dir, "Game.new")));
        Ui.Close(form);
        // Republishing restores a version.json whose hash matches its archive again in the shared
        // folder.
        Home.Publish("apex", "1.0.1");
    }

    [Fact]
    public void CheckSaysUpToDateOrPlaysOfflineWithoutServer()
    {
        using var home = new Home();
        Install(home, "1.0.0");
        var form = Start();
        Status(form, "Up to date (version 1.0.0).");
        Ui.Close(form);
        // The same install, checked with no reachable server, must still be playable offline.
        form = Start("http://127.0.0.1:9");
        Status(form, "Can't reach the update server - playing your installed version 1.0.0.");
        Assert.True(Playable(form));
        Ui.Close(form);
    }

    [Fact]
    public void PlayStartsTheInstalledGameAndCloses()
    {
        using var home = new Home();
        var form = Start("http://127.0.0.1:9");
        // OnPlay runs through Invoke on the form's thread, just as a button click would. Here it
        // runs before any install exists.
        Ui.On(form, () => Ui.Call(FormType, form, "OnPlay"));
        Status(form, "The game isn't installed yet.");
        Ui.Close(form);
        // Install returns the install folder. The game lives in its Game subfolder, and the
        // shipping exe is looked for deeper inside it.
        string game = Path.Combine(Install(home, "1.0.0"), "Game"), shipping = Path.Combine(game, "RacingGame", "Binaries", "Win64");
        Played(game, "RacingGame.exe");
        // The shipping build beside it is started instead when present.
        Directory.CreateDirectory(shipping);
        File.Copy(Path.Combine(game, "RacingGame.exe"), Path.Combine(shipping, "RacingGame-Win64-Shipping.exe"));
        Played(shipping, "RacingGame-Win64-Shipping.exe");
    }
    /// <summary>Play, then the stand-in game's mark beside it names the exe.</summary>
    static void Played(string folder, string exe)
    {
        string mark = Path.Combine(folder, "started.txt");
        var form = Start();
        Status(form, "Up to date (version 1.0.0).");
        Ui.On(form, () => Ui.Call(FormType, form, "OnPlay"));
        // The test polls for at most 100 times 100 ms, about ten seconds. The started game appends
        // its mark to started.txt beside its own exe.
        for (int i = 0; i < 100 && !File.Exists(mark); i++) Thread.Sleep(100);
        // Each line in the mark file is the exe path followed by a space and its arguments, so
        // this finds the exe's file name at the end of that path.
        Assert.Contains(exe + " ", File.ReadAllText(mark));
        // After Play the launcher must be gone: either the form is disposed or it is hidden.
        Assert.True(form.IsDisposed || !Ui.On(form, () => form.Visible));
    }

    [Fact]
    public void ChangeFolderMovesTheInstalledGame()
    {
        using var home = new Home();
        string from = Install(home, "1.0.0"), to = Path.Combine(home.Dir, "other", "Apex Racing");
        var form = Start();
        Status(form, "Up to date (version 1.0.0).");
        // MoveInstall is called from a plain thread rather than through Invoke, so the test thread
        // stays free to poll the status label.
        new Thread(() => Ui.Call(FormType, form, "MoveInstall", from, to)).Start();
        Status(form, "Moved to " + to + ". Ready to race!");
        Assert.True(File.Exists(Path.Combine(to, "Game", "RacingGame.exe")) && File.Exists(Path.Combine(to, "version.txt")));
        // Neither the Game folder nor version.txt may remain at the old location.
        Assert.False(Directory.Exists(Path.Combine(from, "Game")) || File.Exists(Path.Combine(from, "version.txt")));
        Assert.Equal(to, File.ReadAllText(Path.Combine(home.Data, "ApexRacing", "installdir.txt")));
        Ui.Close(form);
    }

    [Fact]
    public void StartCopiesTheLauncherAndRemovesTheOldOne()
    {
        using var home = new Home();
        // Application.ExecutablePath is the running process's executable, so this .old file sits
        // beside the exe the form treats as its own.
        string old = Application.ExecutablePath + ".old";
        File.WriteAllText(old, "left over by a self-update");
        var form = Start("http://127.0.0.1:9");
        Ui.WaitText(form, "status", text => text.StartsWith("Can't reach the update server: "), "no server");
        Assert.False(File.Exists(old));
        // On start the launcher copies its executable into the data folder, byte for byte.
        Assert.Equal(File.ReadAllBytes(Application.ExecutablePath), File.ReadAllBytes(Path.Combine(home.Data, "ApexRacing", "ApexLauncher.exe")));
        Ui.Close(form);
    }

    [Fact]
    public void VersionsAndJsonAreReadAsPublished()
    {
        // Missing parts compare as zero, so 1.2 equals 1.2.0. Parts compare as numbers, so 1.10 is
        // greater than 1.9.9.
        Assert.Equal(0, (int)Ui.Call(FormType, null, "CompareVersions", "1.2", "1.2.0"));
        Assert.True((int)Ui.Call(FormType, null, "CompareVersions", "1.2", "1.2.1") < 0);
        Assert.True((int)Ui.Call(FormType, null, "CompareVersions", "1.10", "1.9.9") > 0);
        // The notes string contains an escaped quote, a \n escape and an escaped backslash.
        // JsonString must unescape all three, and JsonNumber must return the size as a long.
        const string json = "{\"notes\": \"New \\\"Monza\\\" track\\nGame\\\\RacingGame.exe\", \"size\": 3108}";
        Assert.Equal("New \"Monza\" track\nGame\\RacingGame.exe", Ui.Call(FormType, null, "JsonString", json, "notes"));
        Assert.Equal(3108L, Ui.Call(FormType, null, "JsonNumber", json, "size"));
    }
}
