/*
 * Runs the engine executable as a child process and exchanges one JSON object per line over its
 * standard streams. Call registers a pending completion under a fresh id, writes the request and
 * waits. The background Read loop completes the matching entry when a reply with that id arrives,
 * and raises Activated for unsolicited activate events. When the engine's output ends or fails to
 * parse, every waiting call fails.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fendator;

/// <summary>One serialized channel to the engine process; replies are matched to requests by id.</summary>
public sealed class EngineClient
{
    readonly Process process;
    readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode?>> pending = new();
    readonly SemaphoreSlim writeLock = new(1);
    int sequence;
    public event Action? Activated;
    public EngineClient()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "engine", "FendatorEngine.exe");
        var start = new ProcessStartInfo { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        // Throws before launching anything if the package check fails, so this constructor does
        // not start the engine from a package that fails verification.
        Integrity.Verify();
        start.FileName = path; start.WorkingDirectory = Path.GetDirectoryName(path)!; start.ArgumentList.Add("--data"); start.ArgumentList.Add(App.DataDir);
        if (App.Args.Contains("--offline")) start.ArgumentList.Add("--offline");
        process = Process.Start(start) ?? throw new IOException("设备引擎无法启动");
        _ = Read();
        // Standard error is drained and discarded so the engine cannot stall on a full error pipe.
        _ = Task.Run(async () => { while (true) { var line = await process.StandardError.ReadLineAsync(); if (line == null) break; } });
    }
    async Task Read()
    {
        try
        {
            while (true)
            {
                // Lines longer than 8,388,608 characters are skipped without parsing.
                var line = await process.StandardOutput.ReadLineAsync(); if (line == null) break; if (line.Length > 8_388_608) continue;
                var message = JsonNode.Parse(line)!;
                if (message["event"]?.ToString() == "activate") { Activated?.Invoke(); continue; }
                // Replies whose id is no longer pending, such as ones arriving after their call
                // timed out, are dropped.
                if (!pending.TryRemove(message["id"]!.GetValue<int>(), out var wait)) continue;
                if (message["ok"]!.GetValue<bool>()) wait.TrySetResult(message["result"]?.DeepClone());
                else wait.TrySetException(new InvalidOperationException(message["error"]?.ToString()));
            }
        }
        catch (Exception ex) { foreach (var wait in pending.Values) wait.TrySetException(ex); }
        finally { foreach (var wait in pending.Values) wait.TrySetException(new IOException("设备引擎已退出，请重新打开软件")); }
    }
    public async Task<JsonNode?> Call(string op, object? args = null)
    {
        var id = Interlocked.Increment(ref sequence);
        var wait = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the write so a reply arriving immediately still finds its entry.
        pending[id] = wait;
        await writeLock.WaitAsync();
        // The lock keeps concurrent calls from interleaving their lines on the engine's input.
        try { await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { id, op, args })); await process.StandardInput.FlushAsync(); }
        finally { writeLock.Release(); }
        // A shutdown waits 90 seconds and anything else waits 60; on timeout WaitAsync throws
        // TimeoutException and the finally drops the entry.
        try { return await wait.Task.WaitAsync(TimeSpan.FromSeconds(op == "shutdown" ? 90 : 60)); }
        finally { pending.TryRemove(id, out _); }
    }
    public async Task Close()
    {
        await Call("shutdown");
        process.StandardInput.Close();
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(15));
    }
}
