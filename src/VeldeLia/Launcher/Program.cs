/*
 * Entry point. It handles command-line modes first, then lets only one launcher run per session
 * through a named mutex. It loads update trust from trust.json beside the executable and runs a
 * Windows Forms window bound to a LauncherController. The window forwards button clicks to the
 * controller and redraws from controller state whenever Changed fires.
 */
using System.Text.Json;
using VeldeLia.Vehicles;

namespace VeldeLia.Launcher;

internal static class Program
{
    [System.STAThread] static void Main(string[] args)
    {
        // Always exits with code 2 in this build.
        if (args.Contains("--verify-players")) { Console.Error.WriteLine("Real-player verification is available only in the separately compiled verification launcher"); Environment.ExitCode = 2; return; }
        if (args.Contains("--test-child")) { SelfTest.Child(args); return; }
        // Exit code 0 on success; on failure the exception is written to stderr and the code is 1.
        if (args.Contains("--self-test")) { try { SelfTest.Run().GetAwaiter().GetResult(); Environment.ExitCode = 0; } catch (Exception e) { Console.Error.WriteLine(e); Environment.ExitCode = 1; } return; }
        using var guard = new Mutex(true, "Local\\VeldeLia.Launcher", out var mine);
        // When another launcher in the session already holds the mutex, this one exits without a
        // message.
        if (!mine) return;
        ApplicationConfiguration.Initialize();
        try
        {
            // A null deserialization result falls back to a default PlatformUpdateTrust. A missing
            // file or invalid JSON reaches the message box below.
            var trust = JsonSerializer.Deserialize<PlatformUpdateTrust>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "trust.json")), ReleaseStore.Json) ?? new PlatformUpdateTrust();
            var controller = new LauncherController(LauncherController.LauncherRoot(), trust);
            Application.Run(new LauncherWindow(controller));
        }
        catch (Exception caught) { MessageBox.Show(caught.Message, "VeldeLia Launcher"); }
    }
}

public sealed class LauncherWindow : Form
{
    readonly LauncherController controller;
    readonly Label status = new() { AutoSize = false, Dock = DockStyle.Fill, Padding = new(20) };
    readonly Button check = new() { Text = "Check" }, download = new() { Text = "Download" }, cancel = new() { Text = "Cancel" }, install = new() { Text = "Install" }, play = new() { Text = "Play" };
    public LauncherWindow(LauncherController value)
    {
        controller = value; Text = "VeldeLia Launcher"; Width = 640; Height = 260;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 55 }; buttons.Controls.AddRange([check, download, cancel, install, play]);
        Controls.Add(status); Controls.Add(buttons);
        check.Click += async (_, _) => await controller.Check(); download.Click += async (_, _) => await controller.Download(); cancel.Click += (_, _) => controller.Cancel();
        install.Click += async (_, _) => await controller.Install(); play.Click += async (_, _) => await controller.Play(); controller.Changed += Render;
        // Checks for updates automatically on first show, but only with usable trust.
        Shown += async (_, _) => { if (controller.Trust.Usable) await controller.Check(); };
        // Refuses to close while the game runs or an operation is in progress.
        FormClosing += (_, e) => { if (controller.GameRunning() || controller.Busy) { e.Cancel = true; status.Text = "Keep the launcher open until VeldeLia exits."; } };
        Render();
    }
    void Render()
    {
        // Changed may be raised off the UI thread; BeginInvoke re-runs Render on the UI thread.
        if (InvokeRequired) { BeginInvoke(Render); return; }
        status.Text = controller.Status;
        check.Enabled = controller.Trust.Usable && !controller.Busy; download.Enabled = controller.Available is not null && !controller.Busy;
        // Install follows Download's condition and also requires that no game is running.
        install.Enabled = download.Enabled && !controller.GameRunning(); play.Enabled = !controller.Busy && !controller.GameRunning(); cancel.Enabled = controller.Busy;
    }
}
