/*
 * Runs the engine as a line-based process on standard input and output. Every method name is
 * registered on an RpcServer before the first line is read, and each handler pulls its params out
 * of the JSON and calls the matching audio or pack service. The read loop starts a separate
 * handler for each non-blank line, so requests run concurrently. Replies share a single lock, so
 * each one is written as a whole line. When input ends, the loop waits for every handler still in
 * flight before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SpEngine.Audio;
using SpEngine.Models;
using SpEngine.Pack;
using SpEngine.Rpc;

static class Program
{
    static async Task Main(string[] args)
    {
        var server = new RpcServer();

        server.Register("ping", _ => Task.FromResult<object?>(new { pong = true }));

        server.Register("analyze", prms =>
        {
            var path = prms.GetProperty("path").GetString()!;
            return Task.FromResult<object?>(new AudioAnalyzer().Analyze(path));
        });

        server.Register("preview", prms =>
        {
            var path = prms.GetProperty("path").GetString()!;
            // Only a JSON true picks the unedited render. A missing property, false or the string
            // "true" all take the edited path, which then requires an "edit" property.
            var original = prms.TryGetProperty("original", out var o) && o.ValueKind == JsonValueKind.True;
            var preview = new PreviewService();
            byte[] wav = original
                ? preview.RenderOriginalWav(path)
                : preview.RenderWav(path, ParseEdit(prms.GetProperty("edit")));
            return Task.FromResult<object?>(new { wavBase64 = Convert.ToBase64String(wav) });
        });

        server.Register("generate", prms =>
        {
            // The whole params object becomes the PackSpec, using the web-default options from
            // Json(), with enums read as strings.
            var spec = JsonSerializer.Deserialize<PackSpec>(prms.GetRawText(), Json())!;
            return Task.FromResult<object?>(new PackBuilder().Generate(spec));
        });

        // Weapon sounds; the folder defaults to x64/audio/sfx under the GTA folder.
        server.Register("weapons", prms =>
        {
            var gta = prms.GetProperty("gtaFolder").GetString()!;
            // rpfFolder is used only when it is a JSON string. A missing or null value falls back
            // to x64\audio\sfx under gtaFolder.
            var rpf = prms.TryGetProperty("rpfFolder", out var r) && r.ValueKind == JsonValueKind.String
                ? r.GetString()!
                : Path.Combine(gta, "x64", "audio", "sfx");
            return Task.FromResult<object?>(new { weapons = new WeaponAudioMap().Enumerate(rpf, gta) });
        });

        // Per-AWC replacement — write one AWC's stream(s) with your own audio. Used for weapon
        // sounds, where there is no single group.
        server.Register("generateByAwc", prms =>
        {
            var outputFolder = prms.GetProperty("outputFolder").GetString()!;
            var gtaFolder = prms.GetProperty("gtaFolder").GetString()!;
            var replacements = JsonSerializer.Deserialize<AwcReplacement[]>(prms.GetProperty("replacements").GetRawText(), Json())!;
            return Task.FromResult<object?>(new PackBuilder().Generate(outputFolder, gtaFolder, replacements));
        });

        server.Register("extract", prms =>
        {
            var packFolder = prms.GetProperty("packFolder").GetString()!;
            var gta = prms.GetProperty("gtaFolder").GetString()!;
            var outFolder = prms.GetProperty("outFolder").GetString()!;
            // Optional: keep every variant rather than just one per group (see the note on
            // SoundExtractor.DefaultPicks). Off by default because it is a much bigger folder.
            var all = prms.TryGetProperty("dumpAllStreams", out var v) && v.ValueKind == JsonValueKind.True;
            return Task.FromResult<object?>(new SoundExtractor().Extract(packFolder, gta, outFolder, all));
        });

        server.Register("install", prms =>
        {
            // Each call builds a new Installer with no process-name source, so the game-running
            // check asks the OS.
            new Installer().Install(prms.GetProperty("packFolder").GetString()!, prms.GetProperty("gtaPath").GetString()!);
            return Task.FromResult<object?>(new { installed = true });
        });

        server.Register("restore", prms =>
        {
            new Installer().Restore(prms.GetProperty("gtaPath").GetString()!);
            return Task.FromResult<object?>(new { restored = true });
        });

        using var stdin = Console.OpenStandardInput();
        using var reader = new StreamReader(stdin, Encoding.UTF8);
        // UTF8Encoding(false) keeps a byte-order mark off the first response line, which the host
        // parses as JSON. AutoFlush sends each reply as soon as it is written.
        using var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };

        // Tracing goes to stderr and only when the variable is exactly "1", so stdout carries
        // nothing but protocol lines.
        bool trace = Environment.GetEnvironmentVariable("SP_ENGINE_TRACE") == "1";
        void Log(string msg) { if (trace) Console.Error.WriteLine($"[engine] {DateTime.UtcNow:HH:mm:ss.fff} {msg}"); }
        Log("started, ready to read");

        // Requests are processed CONCURRENTLY, so a long-running `generate` does not hold up
        // `ping` and `analyze` requests behind it. Only stdout writes are serialised, since
        // interleaved lines would corrupt the line-delimited protocol.
        var writeLock = new SemaphoreSlim(1, 1);
        var inflight = new HashSet<Task>();

        // Handler exceptions are already turned into failure responses by HandleLineAsync. This
        // catch therefore only sees errors around writing, which are logged, and that request gets
        // no reply.
        async Task Handle(string requestLine)
        {
            try
            {
                Log($"handling ({requestLine.Length} chars)");
                var response = await server.HandleLineAsync(requestLine);
                await writeLock.WaitAsync();
                try
                {
                    await stdout.WriteLineAsync(response);
                    Log($"replied ({response.Length} chars)");
                }
                finally { writeLock.Release(); }
            }
            catch (Exception ex)
            {
                Log("handler crashed: " + ex.Message);
            }
        }

        string? line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Only the first 120 characters are logged, so large params do not flood stderr.
            Log($"got line ({line.Length} chars): {(line.Length > 120 ? line.Substring(0, 120) + "..." : line)}");
            var task = Handle(line);
            // The task is added before its continuation is attached, so removal cannot run ahead
            // of the add even when the task has already finished. The set is shared with
            // continuations on pool threads, hence the lock.
            lock (inflight) inflight.Add(task);
            _ = task.ContinueWith(t => { lock (inflight) inflight.Remove(t); });
        }

        // stdin closed — wait for in-flight handlers so we never die mid-response.
        Log("stdin closed, waiting for in-flight handlers to complete");
        Task[] pending;
        // WhenAll waits on a copy because continuations keep removing entries from the live set.
        lock (inflight) pending = inflight.ToArray();
        await Task.WhenAll(pending);
        Log("all handlers complete, exiting");
    }

    /// <summary>
    /// Builds a new options object on every call, with web defaults (camelCase, case-insensitive
    /// names) and enums read and written as strings.
    /// </summary>
    internal static JsonSerializerOptions Json() => new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    internal static EditSettings ParseEdit(JsonElement e) =>
        JsonSerializer.Deserialize<EditSettings>(e.GetRawText(), Json())!;
}
