using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace PstKit.Core.Licensing;

/// <summary>Who a key was sold to, and whether it must be activated online.</summary>
public sealed record LicenseInfo(string Licensee, string Edition, bool RequiresActivation);

public sealed class LicenseStatus
{
    public static LicenseStatus Demo { get; } = new();

    public bool IsLicensed { get; init; }
    public bool NeedsActivation { get; init; }
    public string Edition { get; init; } = "";
    public LicenseInfo? Info { get; init; }

    /// <summary>The demo saves the first 25 items of every folder; a licence saves them all.</summary>
    public int? ItemLimitPerFolder => IsLicensed ? null : 25;
}

/// <summary>The public half of a key pair; the private half is dropped, as keys are only made by the seller.</summary>
public sealed record KeyPair(byte[] PublicKeyBlob);

/// <summary>
/// Checks licence keys and keeps the accepted one in the data directory. A key is
/// base64(product code, licensee, edition and 1 or 0 for online activation, one a line) "." base64 of
/// the seller's RSA SHA-256 signature over it. An online key is active on a PC once the activation
/// server has signed the key and that PC's id with the activation key.
/// </summary>
public sealed class LicenseManager(string productCode, string publicKey, string activationPublicKey,
    string dataDirectory, IActivationClient? activation)
{
    private readonly string _file = Path.Combine(dataDirectory, "license.key");

    public static KeyPair CreateKeyPair()
    {
        using var rsa = RSA.Create(2048);
        return new KeyPair(rsa.ExportRSAPublicKey());
    }

    /// <summary>True when the stored key must be activated online.</summary>
    public bool RequiresActivation => Current().Info?.RequiresActivation == true;

    /// <summary>The stored licence, checked anew; the demo when there is none or it does not pass.</summary>
    public LicenseStatus Current()
    {
        string[] lines;
        try { lines = File.ReadAllLines(_file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return LicenseStatus.Demo; }
        return lines.Length == 0 ? LicenseStatus.Demo : Check(lines[0], lines.ElementAtOrDefault(1));
    }

    public async Task<LicenseStatus> ActivateAsync(string key)
    {
        key = key.Trim();
        LicenseInfo? info = Read(key);
        if (info == null) return LicenseStatus.Demo;
        string? answer = null;
        if (info.RequiresActivation && activation != null)
        {
            try { answer = await activation.ActivateAsync(key, MachineId); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
        }
        LicenseStatus status = Check(key, answer);
        // A working licence is not replaced by a key that still needs activation.
        if (status.IsLicensed || !Current().IsLicensed) Save(key, answer);
        return status;
    }

    /// <summary>Frees this PC's activation on the server, so the key can be activated elsewhere. Null on success.</summary>
    public async Task<string?> MoveToAnotherPcAsync()
    {
        if (activation == null) return "Online activation is not available.";
        string key;
        try { key = File.ReadLines(_file).First(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { return "No license is stored on this PC."; }
        try { await activation.ReleaseAsync(key, MachineId); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return "The licensing server could not be reached: " + ex.Message; }
        Save(key, null);
        return null;
    }

    private static string MachineId => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)))[..16];

    private LicenseStatus Check(string key, string? answer)
    {
        LicenseInfo? info = Read(key);
        if (info == null) return LicenseStatus.Demo;
        bool active = !info.RequiresActivation
                      || (answer != null && Verify(activationPublicKey, Encoding.UTF8.GetBytes(key + "\n" + MachineId), answer));
        return new LicenseStatus { Info = info, Edition = info.Edition, IsLicensed = active, NeedsActivation = !active };
    }

    /// <summary>What a key says, when the seller's signature holds and it is for this product.</summary>
    private LicenseInfo? Read(string key)
    {
        string[] parts = key.Split('.');
        if (parts.Length != 2) return null;
        byte[] body;
        try { body = Convert.FromBase64String(parts[0]); }
        catch (FormatException) { return null; }
        if (!Verify(publicKey, body, parts[1])) return null;
        string[] fields = Encoding.UTF8.GetString(body).Split('\n');
        return fields.Length == 4 && fields[0] == productCode ? new LicenseInfo(fields[1], fields[2], fields[3] == "1") : null;
    }

    /// <summary>Whether signature (base64) is the signature over data of the holder of key (base64).</summary>
    private static bool Verify(string key, byte[] data, string signature)
    {
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportRSAPublicKey(Convert.FromBase64String(key), out _);
            return rsa.VerifyData(data, Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return false; }
    }

    private void Save(string key, string? answer)
    {
        Directory.CreateDirectory(dataDirectory);
        File.WriteAllText(_file, answer == null ? key : key + "\n" + answer);
    }
}
