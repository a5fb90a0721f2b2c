/*
 * Asks a SambaPOS message server to reset its cache. It derives the server address from the
 * configuration, gets a bearer token from /Token with a password grant, and then posts a GraphQL
 * mutation that carries that token. HostOf reduces a database-style server string to a bare
 * machine name. RefreshAsync returns true only when every step succeeds, and returns false for
 * each failure it handles instead of throwing.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace EvvoBex.Yonetim.Core;

/// <summary>
/// SambaPOS Message Server push (POST /api/graphql,
/// mutation postResetCacheMessage, Bearer = Message Pass). Pass yoksa veya
/// Message Server kapalıysa false/atlanır — akış zaten çalışıyor; bu sadece
/// anlık bildirim ekler.
/// </summary>
public static class SambaMessageServer
{
    /// <summary>Server alanı → makine adı (boşsa, "." ya da "(local)" ise localhost).</summary>
    public static string HostOf(string server)
    {
        // Null becomes empty. The string is cut at the first backslash to drop an instance name
        // and then at the first comma to drop a port, so "SRV\SQLEXPRESS,1433" and "SRV,1433" both
        // give "SRV".
        var host = server ?? "";
        var bs = host.IndexOf('\\');
        if (bs >= 0) host = host[..bs];
        var com = host.IndexOf(',');
        if (com >= 0) host = host[..com];
        host = host.Trim();
        return host.Length == 0 || host == "." || host.Equals("(local)", StringComparison.OrdinalIgnoreCase) ? "localhost" : host;
    }

    public static async Task<bool> RefreshAsync(AppConfig cfg, string messagePass,
        CancellationToken ct = default)
    {
        // A blank pass returns false before any network call is made.
        if (string.IsNullOrWhiteSpace(messagePass)) return false;
        try
        {
            var host = HostOf(cfg.Server);
            // A zero or negative port falls back to 9000, and a blank user or client falls back to
            // "pda".
            var port = cfg.MessagePort <= 0 ? 9000 : cfg.MessagePort;
            var baseUrl = $"http://{host}:{port}";
            var user = string.IsNullOrWhiteSpace(cfg.MessageUser) ? "pda" : cfg.MessageUser.Trim();
            var client = string.IsNullOrWhiteSpace(cfg.MessageClient) ? "pda" : cfg.MessageClient.Trim();
            // The eight-second timeout applies to each of the two requests; a timeout surfaces as
            // an exception and is turned into false below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };

            // 1) Bearer al
            using var tokForm = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["client_id"] = client,
                ["username"] = user,
                ["password"] = messagePass
            });
            // The token request goes out without an Authorization header, because the header is
            // set only after a token is obtained.
            using var tokRes = await http.PostAsync(baseUrl + "/Token", tokForm, ct);
            if (!tokRes.IsSuccessStatusCode) return false;
            var tokBody = await tokRes.Content.ReadAsStringAsync(ct);
            string? access = null;
            // A body that is not JSON makes Parse throw, and the catch below returns false; a JSON
            // body without access_token leaves access null.
            using (var doc = JsonDocument.Parse(tokBody))
                if (doc.RootElement.TryGetProperty("access_token", out var at))
                    access = at.GetString();
            if (string.IsNullOrEmpty(access)) return false;

            // 2) GraphQL mutation
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", access);
            var body = "{\"query\":\"mutation { postResetCacheMessage { message } }\"}";
            using var gRes = await http.PostAsync(baseUrl + "/api/graphql",
                new StringContent(body, Encoding.UTF8, "application/json"), ct);
            if (!gRes.IsSuccessStatusCode) return false;
            var gText = await gRes.Content.ReadAsStringAsync(ct);
            // Success is judged on the raw text: it must mention the mutation name and must not
            // contain the exact sequence "errors":[.
            return gText.Contains("postResetCacheMessage") && !gText.Contains("\"errors\":[");
        }
        catch
        {
            // Any exception, including cancellation through ct, ends as false, so callers never
            // see an exception from this method.
            return false;
        }
    }
}
