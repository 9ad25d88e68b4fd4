using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BririFen.Services;

/// <summary>A password that does not open what it was asked for (local settings, shared store, export).</summary>
public class WrongPasswordException : Exception
{
    public WrongPasswordException(string message = "Wrong password.") : base(message) { }
}

/// <summary>The digest a password is kept as; keys are derived from it, the password itself is never stored.</summary>
public static class PasswordHasher
{
    public static string Digest256(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
}

/// <summary>
/// AES-256-GCM with a key derived by PBKDF2 (SHA-256) from a secret and a salt. A tag that does
/// not match (another secret) is a <see cref="WrongPasswordException"/>.
/// </summary>
internal static class SecretBox
{
    const int Iterations = 100_000;
    // Deriving a key is slow on purpose; the last one is reused while secret and salt stay the same.
    static (string Secret, byte[] Salt, byte[] Key)? _lastKey;
    static readonly Lock Gate = new();

    public static byte[] NewSalt() => RandomNumberGenerator.GetBytes(16);

    public static byte[] DeriveKey(string secret, byte[] salt)
    {
        lock (Gate)
        {
            if (_lastKey is { } last && last.Secret == secret && last.Salt.AsSpan().SequenceEqual(salt)) return last.Key;
            var key = Rfc2898DeriveBytes.Pbkdf2(secret, salt, Iterations, HashAlgorithmName.SHA256, 32);
            _lastKey = (secret, salt.ToArray(), key);
            return key;
        }
    }

    /// <summary>nonce (12) | tag (16) | cipher text.</summary>
    public static byte[] Encrypt(byte[] key, byte[] plain)
    {
        var sealedData = new byte[12 + 16 + plain.Length];
        var nonce = sealedData.AsSpan(0, 12);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, plain, sealedData.AsSpan(28), sealedData.AsSpan(12, 16));
        return sealedData;
    }

    public static byte[] Decrypt(byte[] key, byte[] sealedData)
    {
        if (sealedData.Length < 28) throw new WrongPasswordException();
        var plain = new byte[sealedData.Length - 28];
        using var aes = new AesGcm(key, 16);
        try
        {
            aes.Decrypt(sealedData.AsSpan(0, 12), sealedData.AsSpan(28), sealedData.AsSpan(12, 16), plain);
        }
        catch (AuthenticationTagMismatchException)
        {
            throw new WrongPasswordException();
        }
        return plain;
    }
}

/// <summary>
/// The password that protects the local settings. With a password (<see cref="CurrentDigest"/>) the
/// settings file is encrypted with a key derived from it; <see cref="AnyConfigured"/> says whether the
/// password is asked at every start, or its key is kept by the system key store so the program opens
/// without it. Without a password the file is plain JSON.
/// </summary>
public static class PasswordService
{
    /// <summary>The password is asked at start (protection on).</summary>
    public static bool AnyConfigured { get; set; }

    /// <summary>The digest of the local password, null when there is none; the file key derives from it.</summary>
    public static string? CurrentDigest { get; set; }

    /// <summary>True when the settings file is encrypted and its key is not kept by the system key store.</summary>
    public static bool AskedAtStart(string path) =>
        File.Exists(path) && IsProtected(File.ReadAllText(path)) && SystemKeyStore.Load(path) is null;

    /// <summary>Checks a password against the settings file; a wrong one throws WrongPasswordException.</summary>
    public static void Unlock(string path, string password)
    {
        var digest = PasswordHasher.Digest256(password);
        Unprotect(File.ReadAllText(path), digest);
        CurrentDigest = digest;
    }

    /// <summary>
    /// Reads the local settings file as JSON, decrypting it with the unlocked password or the key
    /// the system key store keeps. The protection state follows the file read.
    /// </summary>
    public static string? ReadSettings(string path)
    {
        if (!File.Exists(path))
        {
            (CurrentDigest, AnyConfigured) = (null, false);
            return null;
        }
        var text = File.ReadAllText(path);
        if (!IsProtected(text))
        {
            (CurrentDigest, AnyConfigured) = (null, false);
            return text;
        }
        var kept = SystemKeyStore.Load(path);
        var json = Unprotect(text, kept ?? CurrentDigest ?? throw new WrongPasswordException());
        (CurrentDigest, AnyConfigured) = (kept ?? CurrentDigest, kept is null);
        return json;
    }

    /// <summary>The settings JSON as written to disk: encrypted while there is a password.</summary>
    public static string Protect(string json) => CurrentDigest is { } digest ? Protect(json, digest) : json;

    internal static string Protect(string json, string digest)
    {
        var salt = SecretBox.NewSalt();
        var data = SecretBox.Encrypt(SecretBox.DeriveKey(digest, salt), Encoding.UTF8.GetBytes(json));
        return new JsonObject
        {
            ["Protected"] = new JsonObject { ["Salt"] = Convert.ToBase64String(salt), ["Data"] = Convert.ToBase64String(data) },
        }.ToJsonString();
    }

    /// <summary>Plain JSON passes through; an encrypted text needs the digest of its password.</summary>
    public static string Unprotect(string text, string? digest)
    {
        if (!IsProtected(text)) return text;
        if (digest is null) throw new WrongPasswordException();
        var envelope = JsonNode.Parse(text)!["Protected"]!;
        var salt = Convert.FromBase64String((string)envelope["Salt"]!);
        var data = Convert.FromBase64String((string)envelope["Data"]!);
        return Encoding.UTF8.GetString(SecretBox.Decrypt(SecretBox.DeriveKey(digest, salt), data));
    }

    public static bool IsProtected(string text)
    {
        try
        {
            return JsonNode.Parse(text) is JsonObject root && root.ContainsKey("Protected");
        }
        catch (JsonException)
        {
            return false;
        }
    }
}

/// <summary>
/// Keeps the key of the local settings for the signed-in account, so the program opens without the
/// password: a file beside the settings file that only the account can read.
/// </summary>
public static class SystemKeyStore
{
    public static string AccountName => $"your account “{Environment.UserName}”";

    static string KeyPath(string settingsPath) => settingsPath + ".key";

    public static string? Load(string settingsPath) => File.Exists(KeyPath(settingsPath)) ? File.ReadAllText(KeyPath(settingsPath)) : null;

    public static void Save(string settingsPath, string digest)
    {
        var path = KeyPath(settingsPath);
        File.WriteAllText(path, digest);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    public static void Clear(string settingsPath) => File.Delete(KeyPath(settingsPath));
}
