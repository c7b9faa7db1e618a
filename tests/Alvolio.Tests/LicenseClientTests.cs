/*
 * Runs the licence client from LicenseClientFactory.Create against an HttpListener that answers
 * exactly one request, then checks both the reply the client read and the request it sent: method,
 * path with query, body, and the timestamp and signature headers. ServeOnce returns the URL at
 * once, together with a task that completes with what the listener saw. Each test therefore makes
 * the client call first and then awaits that task. Sign recomputes the signature the client is
 * expected to send.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Alvolio.License.Client;
using Alvolio.License.Client.Models;

namespace Alvolio.Tests;

/// <summary>003 licence client through LicenseClientFactory.Create against a loopback listener.</summary>
public class LicenseClientTests
{
    private sealed record Seen(string Method, string PathAndQuery, string Body, string? Ts, string? Sig);

    /// <summary>Answers one request with the given status and JSON, and hands back what it saw.</summary>
    private static (string Url, Task<Seen> Seen) ServeOnce(int status, string json)
    {
        // Binding a TcpListener to port 0 picks a free port for the HttpListener prefix; the
        // listener is stopped so HttpListener can take the port.
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        // The listener is stopped after one request, so each ServeOnce serves exactly one call.
        var seen = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            var body = await new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
            var s = new Seen(ctx.Request.HttpMethod, ctx.Request.Url!.PathAndQuery, body,
                             ctx.Request.Headers["X-Calriren-Ts"], ctx.Request.Headers["X-Calriren-Sig"]);
            ctx.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.ContentType = "application/json";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
            listener.Stop();
            return s;
        });
        return (url, seen);
    }

    /// <summary>
    /// The expected signature is lowercase hex HMAC-SHA256, keyed with the secret, over "ts|hash".
    /// Here hash is the lowercase hex SHA-256 of the UTF-8 body, and an empty body hashes zero
    /// bytes.
    /// </summary>
    private static string Sign(string secret, string ts, string body)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body))).ToLower();
        return Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret),
                                                       Encoding.UTF8.GetBytes($"{ts}|{hash}"))).ToLower();
    }

    [Fact]
    public async Task Validate_PostsSignedJson_AndReadsTheAnswer()
    {
        var (url, seen) = ServeOnce(200, """{"ok":false,"status":9,"message":"stopped"}""");
        var client = LicenseClientFactory.Create(url, apiSecret: "s3cret");

        var res = await client.ValidateAsync(new ValidateRequest("KEY", "PC1", "Alvolio.ERP", "1.0"));
        var s = await seen;

        Assert.Equal(9, res.Status);
        Assert.False(res.Ok);
        Assert.Equal("POST", s.Method);
        Assert.Equal("/api/license/validate", s.PathAndQuery);
        using var doc = JsonDocument.Parse(s.Body);
        Assert.Equal("KEY", doc.RootElement.GetProperty("LicenseKey").GetString());
        Assert.Equal("PC1", doc.RootElement.GetProperty("PcSerial").GetString());
        Assert.NotNull(s.Ts);
        // The signature header must match the recomputed signature over the timestamp header and
        // the body as received.
        Assert.Equal(Sign("s3cret", s.Ts!, s.Body), s.Sig);
    }

    [Fact]
    public async Task CheckUpdate_SignsEmptyBody_AndNonSuccessThrows()
    {
        // A 500 answer must make CheckUpdateAsync throw HttpRequestException, yet the listener
        // still records the request.
        var (url, seen) = ServeOnce(500, "{}");
        var client = LicenseClientFactory.Create(url, apiSecret: "s3cret");

        await Assert.ThrowsAsync<HttpRequestException>(() =>
            client.CheckUpdateAsync(new UpdateCheckRequest("Alvolio.ERP", "1.0", "stable")));
        var s = await seen;

        Assert.Equal("GET", s.Method);
        // The request fields travel as query parameters in this order, and no body is sent.
        Assert.Equal("/api/update/check?productCode=Alvolio.ERP&currentVersion=1.0&channel=stable", s.PathAndQuery);
        // A GET has no body, so the signature is computed over "".
        Assert.Equal(Sign("s3cret", s.Ts!, ""), s.Sig);
    }
}
