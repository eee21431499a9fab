using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using SpEngine.Models;

namespace SpEngine.Rpc;

/// <summary>
/// Minimal JSON-RPC 2.0-ish server: reads one JSON request per line from stdin and writes one JSON
/// response per line to stdout. Newline-delimited so the Tauri host can parse without ambiguity.
/// Request:  {"id":"1","method":"analyze","params":{...}}
/// Response: {"id":"1","ok":true,"data":{...}} or {"id":"1","ok":false,"error":"...","detail":"..."}
/// </summary>
public sealed class RpcServer
{
    private readonly Dictionary<string, Func<JsonElement, Task<object?>>> _handlers = new();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public void Register(string method, Func<JsonElement, Task<object?>> handler) => _handlers[method] = handler;

    /// <summary>
    /// Never throws: any parse or handler error becomes an ok=false response carrying the id if it
    /// was already read.
    /// </summary>
    public async Task<string> HandleLineAsync(string line)
    {
        // Stays empty when the line is not valid JSON or has no string id, so the error response
        // still has an id field.
        var id = "";
        try
        {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            id = root.GetProperty("id").GetString() ?? "";
            var method = root.GetProperty("method").GetString() ?? "";
            // With no params the handler gets a default JsonElement, and its GetProperty calls
            // throw, surfacing as an error response.
            var prms = root.TryGetProperty("params", out var p) ? p : default;

            if (!_handlers.TryGetValue(method, out var handler))
                return Serialize(id, EngineResult.Fail($"unknown method '{method}'"));

            var data = await handler(prms);
            return Serialize(id, EngineResult.Success(data));
        }
        catch (Exception ex)
        {
            // Detail carries the full exception text, including the stack trace, for the host to
            // log.
            return Serialize(id, EngineResult.Fail(ex.Message, ex.ToString()));
        }
    }

    private static string Serialize(string id, EngineResult r) =>
        JsonSerializer.Serialize(new { id, ok = r.Ok, data = r.Data, error = r.Error, detail = r.Detail }, Json);
}
