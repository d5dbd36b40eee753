using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

/// Plays the phone's part: signs and posts one command to a HelperServer on loopback.
internal static class TestClient
{
    public const string KeysBody = "{\"keys\":\"Ctrl+Shift+A\"}";

    private static readonly HttpClient Http = new HttpClient();

    public static HelperServer StartServer(string secretBase64, out int port)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new HelperServer(port, secretBase64);
        server.Start();
        return server;
    }

    public static string NewSecret() => Convert.ToBase64String(Guid.NewGuid().ToByteArray());

    /// Null header values are made valid; an empty one is sent empty.
    public static (int Status, string Body) Send(int port, string secretBase64, string body = KeysBody,
        string timestamp = null, string nonce = null, string signature = null)
    {
        timestamp ??= DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        nonce ??= Guid.NewGuid().ToString("N");
        if (signature == null)
        {
            using var hmac = new HMACSHA256(Convert.FromBase64String(secretBase64));
            signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(timestamp + "\n" + nonce + "\n" + body)));
        }

        var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/command")
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        request.Headers.TryAddWithoutValidation("X-KBC-Timestamp", timestamp);
        request.Headers.TryAddWithoutValidation("X-KBC-Nonce", nonce);
        request.Headers.TryAddWithoutValidation("X-KBC-Signature", signature);
        using var response = Http.SendAsync(request).Result;
        return ((int)response.StatusCode, response.Content.ReadAsStringAsync().Result);
    }
}
