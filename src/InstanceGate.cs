/*
 * Decides which process owns a data folder and lets later launches talk to it. The constructor
 * derives one name from the data folder and uses it both for a session-local mutex, whose creator
 * becomes owner, and for a named pipe limited to the current user. The owner serves that pipe one
 * connection at a time, reading a "command|pid" line and answering with a numeric code from the
 * main window. Other launches send their command with Send and exit with that code.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;

namespace Fendator;

/// <summary>Per-data-directory mutex plus a current-user pipe that forwards commands from later launches to the first instance.</summary>
internal sealed class InstanceGate : IDisposable
{
    readonly Mutex mutex;
    readonly string name;
    readonly CancellationTokenSource stop = new();
    public bool IsOwner { get; }

    public InstanceGate()
    {
        // The upper-cased full path is hashed and cut to 24 hex digits, so paths differing only in
        // case share one gate.
        name = "FendatorRun.Native." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(App.DataDir.ToUpperInvariant()))).Substring(0, 24);
        mutex = new Mutex(true, "Local\\" + name, out var created);
        IsOwner = created;
    }

    public int Send(string command)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            pipe.Connect(1500);
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
            writer.WriteLine(command + "|" + Environment.ProcessId);
            var response = reader.ReadLineAsync();
            // Any failure becomes exit code 30: no listener within 1.5 seconds, no reply within
            // 100 seconds, or a non-numeric reply.
            return response.Wait(TimeSpan.FromSeconds(100)) && int.TryParse(response.Result, out var code) ? code : 30;
        }
        catch { return 30; }
    }

    public void Listen(MainWindow window) => _ = Task.Run(async () =>
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // With a single pipe instance, a second client waits until this loop comes back
                // around to create the next server.
                using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(stop.Token);
                using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
                using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                // Bound the read so an idle client cannot block other commands.
                deadline.CancelAfter(3000);
                var builder = new StringBuilder(); var one = new char[1];
                while (builder.Length < 80 && await reader.ReadAsync(one.AsMemory(), deadline.Token) > 0 && one[0] != '\n') if (one[0] != '\r') builder.Append(one[0]);
                var parts = builder.ToString().Split('|');
                var line = parts[0];
                var clientPid = 0;
                var ok = parts.Length == 2 && int.TryParse(parts[1], out clientPid) && line is "activate" or "prepare-update";
                var code = ok ? await window.Dispatcher.InvokeAsync(() => window.InstanceCommand(line, clientPid)).Task.Unwrap() : 30;
                await writer.WriteLineAsync(code.ToString());
                // The reply is written before the window closes, so the waiting launch gets its
                // code first.
                if (code == 0 && line == "prepare-update") await window.Dispatcher.InvokeAsync(() => window.Close());
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch { /* Never let arbitrary user-pipe input stop the owner instance. */ }
        }
    });

    // Fails closed: a process of the same name whose path cannot be read counts as another copy.
    public static bool AnotherExecutable(int ignorePid = 0)
    {
        var path = Environment.ProcessPath; if (path == null) return true;
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path)))
        {
            using (process)
                if (process.Id != Environment.ProcessId && process.Id != ignorePid)
                    try { if (string.Equals(process.MainModule?.FileName, path, StringComparison.OrdinalIgnoreCase)) return true; } catch { return true; }
        }
        return false;
    }

    /// <summary>
    /// Cancelling stop ends the listen loop; the mutex is released only when this instance acquired
    /// it.
    /// </summary>
    public void Dispose() { stop.Cancel(); if (IsOwner) mutex.ReleaseMutex(); mutex.Dispose(); stop.Dispose(); }
}
