// Stand-in for the games the launchers start (Apex Racing's RacingGame.exe, VeldeLia's
// ApexDragRacing.exe): not the game. It writes a line with its path and arguments to started.txt
// beside itself, and, started by the VeldeLia launcher with -apex-launch-nonce N, answers the launch
// handshake as the game would: N.json (its health receipt), a few seconds' run, then N.closed.json.
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

static class StandInGame
{
    static void Main(string[] args)
    {
        string self = typeof(StandInGame).Assembly.Location, folder = Path.GetDirectoryName(self);
        File.AppendAllText(Path.Combine(folder, "started.txt"), self + " " + string.Join(" ", args) + Environment.NewLine);
        int at = Array.IndexOf(args, "-apex-launch-nonce");
        if (at < 0 || at + 1 >= args.Length) return;
        string nonce = args[at + 1];
        string handshakes = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VeldeLiaLauncher", "handshakes");
        // The launcher's version folders are named "<build>-<sha256 prefix>".
        string build = Path.GetFileName(folder).Split('-')[0];
        string saveRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "DefaultCompany", "Apex-Unity");
        string catalog;
        using (var sha = SHA256.Create()) catalog = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(self))).Replace("-", "").ToLowerInvariant();
        string receipt = "{\"build\": " + build + ", \"saveContract\": 1, \"pid\": " + Process.GetCurrentProcess().Id + ", \"nonce\": \"" + nonce + "\", \"saveRoot\": \"" + saveRoot.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\", \"catalogHash\": \"" + catalog + "\", \"contentVersion\": 0, \"orderly\": ";
        Write(Path.Combine(handshakes, nonce + ".json"), receipt + "false}");
        Thread.Sleep(3000);
        Write(Path.Combine(handshakes, nonce + ".closed.json"), receipt + "true}");
    }

    // Written beside the target and moved into place, so the launcher never reads half a file.
    static void Write(string path, string text)
    {
        File.WriteAllText(path + ".tmp", text);
        File.Move(path + ".tmp", path);
    }
}
