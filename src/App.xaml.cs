/*
 * Starts the shell in one of three modes. A one-shot integrity check reports through an exit code
 * and an optional result file. A forwarding launch hands its command to the instance already
 * running for the same data folder and exits with that instance's reply. The owning instance opens
 * the main window. DataDir and Args must be set before InstanceGate or the engine read them.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;

namespace Fendator;

/// <summary>Starts the shell: data directory, integrity check mode, single-instance gate and the main window.</summary>
public partial class App : Application
{
    internal static string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaraRio");
    internal static string[] Args = [];
    InstanceGate? gate;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Args = e.Args;
        var dataArg = Array.IndexOf(e.Args, "--data");
        // --data only takes effect when a value follows it; the path is made absolute so the same
        // folder always yields the same gate name.
        if (dataArg >= 0 && dataArg + 1 < e.Args.Length) DataDir = Path.GetFullPath(e.Args[dataArg + 1]);
        Directory.CreateDirectory(DataDir);
        var verify = Array.IndexOf(Args, "--verify-integrity");
        if (verify >= 0)
        {
            var passed = false;
            try { Integrity.Verify(); passed = true; } catch { }
            // The result file is written only when a path follows --verify-integrity; the exit
            // code is 0 on pass and 3 on rejection either way.
            if (verify + 1 < Args.Length) File.WriteAllText(Args[verify + 1], passed ? "passed" : "rejected");
            Shutdown(passed ? 0 : 3);
            return;
        }
        gate = new InstanceGate();
        if (!gate.IsOwner) { Shutdown(gate.Send(Args.Contains("--prepare-update") ? "prepare-update" : "activate")); return; }
        if (Args.Contains("--prepare-update"))
        {
            var recoveryPending = true;
            // A missing file gives false, but unreadable or malformed JSON leaves the initial
            // true, so the process exits with 20.
            try { var path = Path.Combine(DataDir, "recovery.json"); recoveryPending = File.Exists(path) && JsonNode.Parse(File.ReadAllText(path))!.GetBool("pending"); } catch { }
            Shutdown(recoveryPending || InstanceGate.AnotherExecutable() ? 20 : 0);
            return;
        }
        DispatcherUnhandledException += (s, a) => { MessageBox.Show(a.Exception.Message, "小拾快跑", MessageBoxButton.OK, MessageBoxImage.Warning); a.Handled = true; };
        var window = new MainWindow();
        gate.Listen(window); window.Show();
    }

    protected override void OnExit(ExitEventArgs e) { gate?.Dispose(); base.OnExit(e); }
}
