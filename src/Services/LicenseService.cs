using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using AldaLor.Core;

namespace AldaLor.Services;

/// <summary>What the licence server said to an activation code.</summary>
internal enum ActivationResult { Activated, Malformed, Invalid, NotFound, Revoked, Expired, WrongPc, Offline }

/// <summary>What a signed theme key turned out to be; NotSigned is a key of another kind.</summary>
internal enum ThemeKeyCheck { NotSigned, Ok, WrongPc, Invalid }

/// <summary>
/// The licence of this copy. A code typed at the activation screen is sent to the licence server,
/// which answers with a licence for this PC signed by the creator; only a licence that carries the
/// creator's signature and this PC's code activates the copy. Signed theme keys and update notices
/// are checked against the same key.
/// </summary>
internal static class LicenseService
{
    private static string BaseUrl =>
        Environment.GetEnvironmentVariable("ALDALOR_LICENSE_URL") is { Length: > 0 } url ? url.TrimEnd('/') + "/" : "https://license.example/";

    // The creator's public key (RSA modulus, 2048 bits). Only the creator holds the private half.
    private static readonly byte[] CreatorModulus = new byte[256];
    private static readonly byte[] CreatorExponent = [1, 0, 1];

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>True once a licence signed for this PC is on record.</summary>
    internal static bool IsActivated { get; private set; }

    /// <summary>This PC's code, which the licence is issued for: "XXXX-XXXX-…", 8 groups.</summary>
    internal static string MachineCode { get; } = MakeMachineCode();

    /// <summary>Checks the licence kept in the settings.</summary>
    internal static void Load() => IsActivated = Holds(SettingsService.Current.License, "license");

    /// <summary>Sends the code to the licence server and keeps the licence it gives back.</summary>
    internal static ActivationResult Activate(string typed)
    {
        var code = typed.Trim().ToUpperInvariant();
        if (code.Length < 8 || code.Length > 64 || !code.All(c => char.IsLetterOrDigit(c) || c == '-'))
            return ActivationResult.Malformed;

        string answer;
        try
        {
            var body = JsonSerializer.Serialize(new Dictionary<string, string> { ["code"] = code, ["machine"] = MachineCode });
            using var response = Http.PostAsync(BaseUrl + "activate", new StringContent(body, Encoding.UTF8, "application/json")).Result;
            answer = response.Content.ReadAsStringAsync().Result;
        }
        catch (Exception ex)
        {
            Logger.Warn("Activation: no answer from the licence server: " + ex.Message);
            return ActivationResult.Offline;
        }

        try
        {
            using var doc = JsonDocument.Parse(answer);
            var status = doc.RootElement.GetProperty("status").GetString() ?? string.Empty;
            if (!status.Equals("activated", StringComparison.OrdinalIgnoreCase))
                return Enum.TryParse<ActivationResult>(status, true, out var refused) && refused != ActivationResult.Activated
                    ? refused : ActivationResult.Invalid;

            // The server's word is not enough: the licence has to carry the creator's signature.
            var license = doc.RootElement.GetProperty("license").GetString();
            if (!Holds(license, "license")) return ActivationResult.Invalid;
            SettingsService.Current.License = license;
            SettingsService.Current.LicenseCode = code;
            SettingsService.Save();
            IsActivated = true;
            Logger.Info("Activated");
            return ActivationResult.Activated;
        }
        catch (Exception ex)
        {
            Logger.Warn("Activation: unreadable answer: " + ex.Message);
            return ActivationResult.Invalid;
        }
    }

    /// <summary>
    /// A signed theme key is "payload.signature" in base64, the payload "theme|machine code|target".
    /// </summary>
    internal static ThemeKeyCheck CheckThemeKey(string typed, out string? target)
    {
        target = null;
        if (!TrySplit(typed, "theme", out var machine, out var what)) return ThemeKeyCheck.NotSigned;
        if (what is null) return ThemeKeyCheck.Invalid;
        if (machine != MachineCode) return ThemeKeyCheck.WrongPc;
        target = what;
        return ThemeKeyCheck.Ok;
    }

    /// <summary>Whether the creator signed <paramref name="data"/> (RSA, SHA-256, PKCS#1).</summary>
    internal static bool SignedByCreator(byte[] data, byte[] signature)
    {
        try
        {
            using var rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(new RSAParameters { Modulus = CreatorModulus, Exponent = CreatorExponent });
            return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Compares two hex digests in fixed time, ignoring case.</summary>
    internal static bool EqualHex(string a, string b)
        => a.Length == b.Length
           && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a.ToLowerInvariant()),
                                                      Encoding.ASCII.GetBytes(b.ToLowerInvariant()));

    /// <summary>A licence kind signed for this PC.</summary>
    private static bool Holds(string? signed, string kind)
        => TrySplit(signed, kind, out var machine, out var rest) && rest is not null && machine == MachineCode;

    /// <summary>
    /// Splits "payload.signature" whose payload starts with <paramref name="kind"/>; false when it is
    /// not of that form, a null <paramref name="rest"/> when the signature does not check out.
    /// </summary>
    private static bool TrySplit(string? signed, string kind, out string? machine, out string? rest)
    {
        machine = rest = null;
        var parts = signed?.Trim().Split('.');
        if (parts is not { Length: 2 }) return false;
        byte[] payload, signature;
        try
        {
            payload = Convert.FromBase64String(parts[0]);
            signature = Convert.FromBase64String(parts[1]);
        }
        catch (FormatException) { return false; }

        var fields = Encoding.UTF8.GetString(payload).Split('|');
        if (fields.Length != 3 || fields[0] != kind) return false;
        machine = fields[1];
        if (SignedByCreator(payload, signature)) rest = fields[2];
        return true;
    }

    private static string MakeMachineCode()
    {
        string id;
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            id = key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        catch { id = Environment.MachineName; }
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("AldaLor.machine|" + id)))[..32];
        return string.Join("-", Enumerable.Range(0, 8).Select(i => hex.Substring(i * 4, 4)));
    }
}
