using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using KeyBindControlHelperWin;

/// <summary>
/// HTTP server the paired phone sends signed key commands to (POST /command).
/// Requests are handled on pool threads; shared state is guarded by one lock.
/// </summary>
public sealed class HelperServer : IDisposable
{
    private const int MaxLogs = 200;
    private const int MaxClockSkewSeconds = 30;
    private static readonly TimeSpan NonceLifetime = TimeSpan.FromSeconds(60);
    private const int MaxCommandsPerSecond = 10;

    private readonly int _port;
    private readonly HttpListener _listener = new HttpListener();
    private readonly object _lock = new object();
    private readonly Queue<string> _logs = new Queue<string>();
    private readonly Dictionary<string, DateTime> _nonces = new Dictionary<string, DateTime>();
    private readonly Queue<DateTime> _acceptedTimes = new Queue<DateTime>();
    private byte[] _secret;
    private int _commandCount;
    private volatile bool _injectionEnabled;

    /// Raised for each log line, on whatever thread wrote it.
    public event Action Updated;

    public HelperServer(int port, string secretBase64)
    {
        _port = port;
        _secret = Convert.FromBase64String(secretBase64);
        _listener.Prefixes.Add($"http://+:{port}/");
    }

    public bool InjectionEnabled
    {
        get => _injectionEnabled;
        set => _injectionEnabled = value;
    }

    public int CommandCount
    {
        get { lock (_lock) return _commandCount; }
    }

    public string[] RecentLogs
    {
        get { lock (_lock) return _logs.ToArray(); }
    }

    public void Start()
    {
        _listener.Start();
        Log($"listening on port {_port}");
        Task.Run(AcceptLoop);
    }

    /// Takes effect for the next request.
    public void UpdateSecret(string secretBase64)
    {
        var secret = Convert.FromBase64String(secretBase64);
        lock (_lock) _secret = secret;
        Log("pairing secret changed");
    }

    public void Dispose() => _listener.Close();

    private async Task AcceptLoop()
    {
        while (true)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var remote = req.RemoteEndPoint?.Address.ToString();
        try
        {
            if (req.HttpMethod != "POST" || req.Url.AbsolutePath != "/command")
            {
                Respond(ctx, 404, "Not Found");
                return;
            }

            string body;
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            var keysText = ReadKeys(body, out var keys);

            KbcAuthError? error;
            int count = 0;
            lock (_lock)
            {
                error = Check(req.Headers["X-KBC-Timestamp"], req.Headers["X-KBC-Nonce"], req.Headers["X-KBC-Signature"], body);
                if (error == null && keysText != null)
                {
                    _acceptedTimes.Enqueue(DateTime.UtcNow);
                    count = ++_commandCount;
                }
            }

            if (error != null)
            {
                Log($"{error} from {remote}");
                Respond(ctx, error == KbcAuthError.RateLimited ? 429 : 401, error.ToString());
                return;
            }
            if (keysText == null)
            {
                Log($"bad command body from {remote}");
                Respond(ctx, 400, "Bad Request");
                return;
            }

            string result = "injection off";
            if (InjectionEnabled)
            {
                result = InputInjector.Send(keys)
                    ? "injected"
                    : $"injection failed (error {Marshal.GetLastWin32Error()})";
            }
            Log($"command #{count} {keysText} from {remote}: {result}");
            Respond(ctx, 200, "OK");
        }
        catch (Exception e)
        {
            Log($"error handling request from {remote}: {e.Message}");
            try { Respond(ctx, 500, "Internal Server Error"); } catch { }
        }
    }

    /// The keys text of a {"keys":"..."} body when KeysConverter can read it, else null.
    private static string ReadKeys(string body, out Keys keys)
    {
        keys = Keys.None;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var text = doc.RootElement.GetProperty("keys").GetString();
            keys = (Keys)new KeysConverter().ConvertFromInvariantString(text);
            return text;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// Runs the checks in KbcAuthError's order; call under _lock.
    private KbcAuthError? Check(string timestamp, string nonce, string signature, string body)
    {
        if (string.IsNullOrEmpty(timestamp) || string.IsNullOrEmpty(nonce) || string.IsNullOrEmpty(signature))
            return KbcAuthError.MissingHeader;

        var now = DateTime.UtcNow;
        var nowSeconds = new DateTimeOffset(now).ToUnixTimeSeconds();
        if (!long.TryParse(timestamp, out var seconds)
            || seconds < nowSeconds - MaxClockSkewSeconds || seconds > nowSeconds + MaxClockSkewSeconds)
            return KbcAuthError.InvalidTimestamp;

        foreach (var old in _nonces.Where(n => now - n.Value > NonceLifetime).Select(n => n.Key).ToList())
            _nonces.Remove(old);
        if (_nonces.ContainsKey(nonce))
            return KbcAuthError.ReplayDetected;

        string expected;
        using (var hmac = new HMACSHA256(_secret))
            expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(timestamp + "\n" + nonce + "\n" + body)));
        if (!FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(signature)))
            return KbcAuthError.InvalidSignature;
        _nonces[nonce] = now;

        while (_acceptedTimes.Count > 0 && now - _acceptedTimes.Peek() > TimeSpan.FromSeconds(1))
            _acceptedTimes.Dequeue();
        if (_acceptedTimes.Count >= MaxCommandsPerSecond)
            return KbcAuthError.RateLimited;

        return null;
    }

    private static bool FixedTimeEquals(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        int diff = 0;
        for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
        return diff == 0;
    }

    private static void Respond(HttpListenerContext ctx, int status, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "text/plain; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    private void Log(string message)
    {
        lock (_lock)
        {
            _logs.Enqueue($"{DateTime.Now:HH:mm:ss} {message}");
            while (_logs.Count > MaxLogs) _logs.Dequeue();
        }
        Updated?.Invoke();
    }
}
