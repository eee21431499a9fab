/*
 * Checks that RpcServer turns every failure into a reply with "ok": false: an unknown method, a
 * line that is not JSON, a handler that throws, and a request with no params. The reply keeps the
 * request's id wherever one could be read.
 */
using System.Text.Json;
using SpEngine.Rpc;

namespace SpEngine.Tests;

public class RpcServerTests
{
    /// <summary>
    /// Blocks on the task's Result, so each request is finished before the next assertion runs.
    /// </summary>
    static JsonElement Handle(RpcServer server, string line) =>
        JsonDocument.Parse(server.HandleLineAsync(line).Result).RootElement;

    [Fact]
    public void Errors_become_ok_false_replies_that_keep_the_id()
    {
        var server = new RpcServer();
        server.Register("echo", p => Task.FromResult<object?>(new { path = p.GetProperty("path").GetString() }));
        server.Register("boom", _ => throw new InvalidOperationException("broken"));

        var ok = Handle(server, """{"id":"1","method":"echo","params":{"path":"a"}}""");
        Assert.True(ok.GetProperty("ok").GetBoolean());
        Assert.Equal("a", ok.GetProperty("data").GetProperty("path").GetString());

        var unknown = Handle(server, """{"id":"2","method":"nope"}""");
        Assert.Equal(("2", false, "unknown method 'nope'"),
            (unknown.GetProperty("id").GetString(), unknown.GetProperty("ok").GetBoolean(), unknown.GetProperty("error").GetString()));

        var notJson = Handle(server, "not json");
        // No id can be read from text that is not JSON, so the reply carries an empty id.
        Assert.Equal(("", false), (notJson.GetProperty("id").GetString(), notJson.GetProperty("ok").GetBoolean()));

        var thrown = Handle(server, """{"id":"3","method":"boom"}""");
        Assert.Equal(("3", "broken"), (thrown.GetProperty("id").GetString(), thrown.GetProperty("error").GetString()));
        // The message goes in error, and the exception's type name appears in detail.
        Assert.Contains("InvalidOperationException", thrown.GetProperty("detail").GetString());

        var noParams = Handle(server, """{"id":"4","method":"echo"}""");
        // With params missing, the echo handler's own failure comes back as an ok-false reply
        // instead of escaping.
        Assert.False(noParams.GetProperty("ok").GetBoolean());
    }
}
