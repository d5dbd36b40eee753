using System;
using System.Linq;
using System.Threading;
using KeyBindControlHelperWin;
using Xunit;

public class HelperServerTests
{
    private readonly string _secret = TestClient.NewSecret();

    [Fact]
    public void AcceptedCommandIsCountedAndLogged()
    {
        using var server = TestClient.StartServer(_secret, out var port);

        Assert.Equal(200, TestClient.Send(port, _secret).Status);

        Assert.Equal(1, server.CommandCount);
        Assert.Contains(server.RecentLogs, l => l.Contains("Ctrl+Shift+A") && l.Contains("injection off"));
    }

    [Fact]
    public void EachAuthErrorIsAnsweredByNameAndNotCounted()
    {
        using var server = TestClient.StartServer(_secret, out var port);
        Assert.Equal(200, TestClient.Send(port, _secret, nonce: "used").Status);

        void Refused(KbcAuthError error, (int Status, string Body) response, int status = 401)
        {
            Assert.Equal((status, error.ToString()), response);
            Assert.Contains(server.RecentLogs, l => l.Contains(error.ToString()) && l.Contains("127.0.0.1"));
        }

        Refused(KbcAuthError.MissingHeader, TestClient.Send(port, _secret, signature: ""));
        Refused(KbcAuthError.InvalidTimestamp, TestClient.Send(port, _secret, timestamp: "12.5"));
        var stale = (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 31).ToString();
        Refused(KbcAuthError.InvalidTimestamp, TestClient.Send(port, _secret, timestamp: stale));
        Refused(KbcAuthError.ReplayDetected, TestClient.Send(port, _secret, nonce: "used"));
        // A forged request must not burn the nonce it carries.
        Refused(KbcAuthError.InvalidSignature, TestClient.Send(port, TestClient.NewSecret(), nonce: "fresh"));
        Assert.Equal(1, server.CommandCount);
        Assert.Equal(200, TestClient.Send(port, _secret, nonce: "fresh").Status);

        Thread.Sleep(1100);
        var burst = Enumerable.Range(0, 10).Select(_ => TestClient.Send(port, _secret).Status).ToList();
        Assert.All(burst, status => Assert.Equal(200, status));
        Refused(KbcAuthError.RateLimited, TestClient.Send(port, _secret), 429);
        Assert.Equal(12, server.CommandCount);
    }

    [Fact]
    public void BodyWithoutReadableKeysIsRefusedAndNotCounted()
    {
        using var server = TestClient.StartServer(_secret, out var port);

        Assert.Equal(400, TestClient.Send(port, _secret, body: "{\"keys\":\"NoSuchKey\"}").Status);
        Assert.Equal(400, TestClient.Send(port, _secret, body: "Ctrl+A").Status);

        Assert.Equal(0, server.CommandCount);
    }

    [Fact]
    public void UpdatedSecretReplacesTheOldOneAtOnce()
    {
        using var server = TestClient.StartServer(_secret, out var port);
        var newSecret = TestClient.NewSecret();

        server.UpdateSecret(newSecret);

        Assert.Equal((401, "InvalidSignature"), TestClient.Send(port, _secret));
        Assert.Equal(200, TestClient.Send(port, newSecret).Status);
    }
}
