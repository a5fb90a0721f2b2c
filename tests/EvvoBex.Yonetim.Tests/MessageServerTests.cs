using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using EvvoBex.Yonetim.Core;
using Xunit;

namespace EvvoBex.Yonetim.Tests;

public sealed class MessageServerTests
{
    private const string Token = "{\"access_token\":\"tok-123\",\"token_type\":\"bearer\"}";
    private const string Reset = "{\"data\":{\"postResetCacheMessage\":{\"message\":\"ok\"}}}";

    private sealed record Hit(string Path, string Body, string? Auth);

    /// <summary>An HttpListener on 127.0.0.1 answering /Token and /api/graphql, for a bounded time.</summary>
    private sealed class Listener : IAsyncDisposable
    {
        private readonly HttpListener _http = new();
        private readonly Task _loop;
        public int Port { get; }
        public List<Hit> Hits { get; } = new();

        public Listener((int, string) token, (int, string) graphql)
        {
            // Binding port 0 lets the OS pick a free port. The probe is stopped so the
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _http.Prefixes.Add($"http://127.0.0.1:{Port}/");
            // Both host names are registered so a request is accepted whichever name it uses for
            // this machine.
            _http.Prefixes.Add($"http://localhost:{Port}/");
            _http.Start();
            _loop = Serve(token, graphql);
        }

        private async Task Serve((int, string) token, (int, string) graphql)
        {
            // The loop ends by itself after 20 seconds, so a test whose client never calls cannot
            // hang.
            var until = DateTime.UtcNow.AddSeconds(20);
            while (DateTime.UtcNow < until)
            {
                HttpListenerContext ctx;
                // This throws when the deadline passes or when the listener is stopped, and either
                // case ends the loop.
                try { ctx = await _http.GetContextAsync().WaitAsync(until - DateTime.UtcNow); }
                catch { return; }
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                var path = ctx.Request.Url!.AbsolutePath;
                // The body is read before replying so each Hit records exactly what the client
                // sent.
                var body0 = await reader.ReadToEndAsync();
                // Hits is filled on the listener's loop, not on the test's thread, so additions
                // are locked.
                lock (Hits) Hits.Add(new Hit(path, body0, ctx.Request.Headers["Authorization"]));
                // Any other path gets 404 with an empty body.
                var (status, body) = path == "/Token" ? token : path == "/api/graphql" ? graphql : (404, "");
                var bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        }

        public AppConfig Config(string user = "", string server = "127.0.0.1\\SQLEXPRESS") =>
            new() { Server = server, MessagePort = Port, MessageUser = user };

        public async ValueTask DisposeAsync()
        {
            _http.Stop();
            _http.Close();
            // The wait is bounded: if the loop has not ended within 5 seconds, this throws
            // TimeoutException instead of hanging.
            await _loop.WaitAsync(TimeSpan.FromSeconds(5));
        }
    }

    [Fact]
    public async Task Refresh_gets_a_token_with_the_pin_then_posts_the_reset_mutation()
    {
        await using var server = new Listener((200, Token), (200, Reset));

        // The padded user name must arrive trimmed, as "username=garson" below shows.
        Assert.True(await SambaMessageServer.RefreshAsync(server.Config(" garson "), "4821"));

        Assert.Equal(new[] { "/Token", "/api/graphql" }, server.Hits.Select(h => h.Path));
        var form = server.Hits[0].Body.Split('&').ToHashSet();
        // Superset, so the form may carry more fields than these four.
        Assert.Superset(new HashSet<string> { "grant_type=password", "client_id=pda", "username=garson", "password=4821" }, form);
        Assert.Equal("Bearer tok-123", server.Hits[1].Auth);
        Assert.Contains("mutation { postResetCacheMessage { message } }", server.Hits[1].Body);
    }

    [Theory]
    [InlineData(".\\SQLEXPRESS")]
    [InlineData("(local)\\SQLEXPRESS")]
    public async Task Local_server_names_reach_the_message_server_on_this_machine(string server)
    {
        await using var listener = new Listener((200, Token), (200, Reset));

        Assert.True(await SambaMessageServer.RefreshAsync(listener.Config(server: server), "4821"));
    }

    [Theory]
    [InlineData(401, Token, 200, Reset, 1)]
    [InlineData(200, "{\"token_type\":\"bearer\"}", 200, Reset, 1)]
    [InlineData(200, "<html>giriş</html>", 200, Reset, 1)]
    [InlineData(200, Token, 500, Reset, 2)]
    [InlineData(200, Token, 200, "{\"data\":{\"postResetCacheMessage\":null},\"errors\":[{\"message\":\"yetki\"}]}", 2)]
    public async Task Refused_token_or_failed_mutation_gives_false(int tokenStatus, string tokenBody, int gqlStatus, string gqlBody, int requests)
    {
        await using var server = new Listener((tokenStatus, tokenBody), (gqlStatus, gqlBody));

        Assert.False(await SambaMessageServer.RefreshAsync(server.Config(), "4821"));

        Assert.Equal(requests, server.Hits.Count);
    }

    [Fact]
    public async Task Empty_pin_gives_false_without_any_request()
    {
        await using var server = new Listener((200, Token), (200, Reset));

        // A whitespace-only PIN counts as empty.
        Assert.False(await SambaMessageServer.RefreshAsync(server.Config(), "   "));

        Assert.Empty(server.Hits);
    }

    [Fact]
    public async Task Closed_message_server_gives_false()
    {
        var server = new Listener((200, Token), (200, Reset));
        var cfg = server.Config();
        // The listener is disposed before the call, so the port no longer answers.
        await server.DisposeAsync();

        Assert.False(await SambaMessageServer.RefreshAsync(cfg, "4821"));
    }
}
