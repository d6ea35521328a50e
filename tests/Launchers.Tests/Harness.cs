/*
 * Shared plumbing for the launcher tests. Home points HOME and XDG_DATA_HOME at a temporary folder
 * for one test and runs the publish script and other processes. Ui hosts forms on their own STA
 * threads and reaches private fields and methods by reflection. Home changes process-wide
 * environment variables, and several tests share one publish folder, so the assembly attribute
 * below turns off parallel test runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launchers.Tests;

/// <summary>A temporary home (HOME and XDG_DATA_HOME) for one test, and the stand-in publisher.</summary>
sealed class Home : IDisposable
{
    /// <summary>
    /// The search climbs parent folders from the test output folder until one contains
    /// Launchers.slnx.
    /// </summary>
    public static readonly string Repo = FindRepo(AppContext.BaseDirectory);
    /// <summary>
    /// The STUBS_DIR environment variable wins. Otherwise the fixed temp path is used.
    /// </summary>
    public static readonly string Stubs = Environment.GetEnvironmentVariable("STUBS_DIR") ?? "/tmp/launcher-stubs";
    /// <summary>
    /// A GUID makes each Home's folder unique. Dispose deletes it recursively and ignores
    /// IOException.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
    public string Data => Path.Combine(Dir, ".local", "share");
    public Home()
    {
        Directory.CreateDirectory(Data);
        Environment.SetEnvironmentVariable("HOME", Dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
    }
    public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
    /// <summary>
    /// Trimming the trailing '/' first makes GetDirectoryName return the parent, not the same
    /// folder again.
    /// </summary>
    static string FindRepo(string dir) => File.Exists(Path.Combine(dir, "Launchers.slnx")) ? dir : FindRepo(Path.GetDirectoryName(dir.TrimEnd('/'))!);
    /// <summary>
    /// The script path and arguments are joined with spaces into one bash command line, so an empty
    /// argument simply disappears.
    /// </summary>
    public static void Publish(params string[] args) => Run(0, "bash", Path.Combine(Repo, "stubs", "publish.sh") + " " + string.Join(" ", args));
    public static void Run(int expected, string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true })!;
        // Reading stderr to the end before waiting keeps the child from blocking on a full pipe.
        // The text goes into the exit-code failure message.
        string errors = process.StandardError.ReadToEnd();
        // A process gets up to 180 seconds before the test fails as hung.
        Assert.True(process.WaitForExit(180000), file + " " + arguments + " did not finish");
        Assert.True(expected == process.ExitCode, file + " " + arguments + " exited with " + process.ExitCode + ": " + errors);
    }
}

/// <summary>Runs a form as Application.Run does, on a thread of its own, and reaches its members.</summary>
static class Ui
{
    public static T Start<T>(Func<T> create) where T : Form
    {
        T form = null!; using var shown = new ManualResetEventSlim();
        // The form is created inside the new thread, so it belongs to that thread's message loop.
        // The thread is marked background so a form left open can't keep the test process alive.
        var thread = new Thread(() => { form = create(); form.Shown += (_, _) => shown.Set(); Application.Run(form); }) { IsBackground = true };
        // WinForms needs an STA thread.
        thread.SetApartmentState(ApartmentState.STA); thread.Start();
        // The test waits up to 30 seconds for the Shown event before failing.
        Assert.True(shown.Wait(30000), "the window did not open");
        return form;
    }
    public static R On<R>(Form form, Func<R> read) => (R)form.Invoke(read);
    /// <summary>
    /// Invoke on a disposed form throws, so closing an already-closed form is skipped.
    /// </summary>
    public static void Close(Form form) { if (!form.IsDisposed) form.Invoke(new Action(form.Close)); }
    public static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target);
    /// <summary>
    /// The lookup covers non-public instance or static methods only. Pass null as target for a
    /// static method.
    /// </summary>
    public static object Call(Type type, object? target, string name, params object?[] args) => type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(target, args);
    /// <summary>Waits up to a minute for the form's label to read as expected, then asserts it.</summary>
    public static void WaitText(Form form, string label, Func<string, bool> expected, string described)
    {
        string text = "";
        // The label is polled every 100 ms for up to 60 seconds. text keeps the last reading for
        // the failure message, and a disposed form is skipped rather than read.
        for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until; Thread.Sleep(100))
            if (!form.IsDisposed && expected(text = On(form, () => Field<Label>(form, label).Text))) return;
        Assert.Fail("expected " + described + ", the window says: " + text);
    }
}
