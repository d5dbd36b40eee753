using System;
using System.IO;
using System.Text.Json;
using Xunit;

public class PairingManagerTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private string SecretFile => Path.Combine(_dir, "nested", "secret.txt");

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public void SecretOutlivesARestartAndRegenerateChangesIt()
    {
        var first = new PairingManager(SecretFile, 8765);
        Assert.Equal(32, Convert.FromBase64String(first.SecretBase64).Length);
        var json = first.BuildPayloadJson();
        Assert.Equal(first.SecretBase64, JsonDocument.Parse(json).RootElement.GetProperty("secret").GetString());
        Assert.Equal(8765, JsonDocument.Parse(json).RootElement.GetProperty("port").GetInt32());

        Assert.Equal(first.SecretBase64, new PairingManager(SecretFile, 8765).SecretBase64);

        var old = first.SecretBase64;
        Assert.True(first.RegenerateSecret());
        Assert.NotEqual(old, first.SecretBase64);
        Assert.NotEqual(json, first.BuildPayloadJson());
        Assert.Equal(first.SecretBase64, new PairingManager(SecretFile, 8765).SecretBase64);
    }

    [Fact]
    public void RegenerateKeepsTheOldSecretWhenTheFileCannotBeWritten()
    {
        var pairing = new PairingManager(SecretFile, 8765);
        var old = pairing.SecretBase64;

        using (new FileStream(SecretFile, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            Assert.False(pairing.RegenerateSecret());
        }

        Assert.Equal(old, pairing.SecretBase64);
        Assert.Equal(old, File.ReadAllText(SecretFile));
    }
}
