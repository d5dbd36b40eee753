using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>
/// What the QR code carries: where the helper listens and the shared secret that signs commands.
/// The names are lowercase because they are the JSON keys the phone reads.
/// </summary>
public sealed class PairingPayload
{
    public string host { get; set; }
    public int port { get; set; }
    public string secret { get; set; }
}

/// <summary>
/// Keeps the pairing secret in a file so that it outlives a restart, and builds the QR payload.
/// </summary>
public sealed class PairingManager
{
    private readonly string _secretPath;
    private readonly int _port;

    public string SecretBase64 { get; private set; }

    public PairingManager(string secretPath, int port)
    {
        _secretPath = secretPath;
        _port = port;
        if (File.Exists(secretPath))
        {
            SecretBase64 = File.ReadAllText(secretPath).Trim();
        }
        else
        {
            SecretBase64 = NewSecret();
            Save(SecretBase64);
        }
    }

    public PairingPayload BuildPayload() =>
        new PairingPayload { host = LocalIPv4(), port = _port, secret = SecretBase64 };

    public string BuildPayloadJson() => JsonSerializer.Serialize(BuildPayload());

    /// <summary>
    /// Writes a new secret; on an I/O or access error returns false and keeps the old one.
    /// </summary>
    public bool RegenerateSecret()
    {
        var secret = NewSecret();
        try
        {
            Save(secret);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return false;
        }
        SecretBase64 = secret;
        return true;
    }

    private void Save(string secret)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_secretPath)));
        // Opened without truncating, so a file that cannot be opened keeps its old secret.
        using var writer = new StreamWriter(new FileStream(_secretPath, FileMode.OpenOrCreate, FileAccess.Write));
        writer.BaseStream.SetLength(0);
        writer.Write(secret);
    }

    private static string NewSecret()
    {
        var bytes = new byte[32];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        return Convert.ToBase64String(bytes);
    }

    /// This machine's IPv4 address on its network: the first up, non-loopback interface's.
    private static string LocalIPv4() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            ?.Address.ToString();
}
