using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Dravifen.Core.Sync;

/// <summary>A successful browser sign-in: the linked account, plus the data key opened locally.</summary>
public sealed record BrowserSignInResult(string Email, string Token, byte[] DataKey);

/// <summary>Signs a client in through the web app, without ever sending the password anywhere.</summary>
/// <remarks>
/// <para>
/// The browser does the identity half of the sign-in; the client is never involved in it.
/// </para>
/// <para>
/// The data key comes back wrapped with ECDH keys and AES-GCM rather than in the clear, because a link
/// goes into the clipboard, the address bar and browser history. A device key and a PKCE-style
/// challenge are used, and the public key's fingerprint can be shown so the person can tell the genuine
/// client from an attacker's.
/// </para>
/// </remarks>
public sealed class BrowserSignIn : IDisposable
{
    /// <summary>How long a browser sign-in stays open.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Separates the link wrapping key from the other HKDF uses of this code.
    /// </summary>
    private static readonly byte[] LinkInfo = Encoding.UTF8.GetBytes("dravifen-link-v1");

    private readonly ECDiffieHellman _key;
    private readonly string _verifier;

    private BrowserSignIn(ECDiffieHellman key, string verifier, string state, Uri server, string deviceName,
        DateTime startedUtc)
    {
        _key = key;
        _verifier = verifier;
        State = state;
        Server = server;
        DeviceName = deviceName;
        StartedUtc = startedUtc;
        // The public key is exported once here; Fingerprint and BrowserUrl both read it from this
        // property.
        DeviceKey = Base64Url(key.ExportSubjectPublicKeyInfo());
        // The challenge is the SHA-256 of the ASCII verifier, base64url-encoded, as in PKCE S256.
        Challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
    }

    /// <summary>The account service this sign-in talks to.</summary>
    public Uri Server { get; }

    /// <summary>The name shown on the browser's consent screen for this PC.</summary>
    public string DeviceName { get; }

    /// <summary>The random value the browser echoes back on the link, rejecting a code pasted from
    /// somewhere else.</summary>
    public string State { get; }

    /// <summary>When this sign-in began, for discarding one left open too long.</summary>
    public DateTime StartedUtc { get; }

    /// <summary>The public key the browser will encrypt the data key to, base64url-encoded SPKI.</summary>
    public string DeviceKey { get; }

    /// <summary>The challenge half of the pair, sent so the session can be claimed.</summary>
    public string Challenge { get; }

    /// <summary>The verifier half of the pair — proof of possession for claiming the session.</summary>
    public string Verifier => _verifier;

    /// <summary>The eight-digit fingerprint of the local public key, shown to the person so a tampered
    /// link is noticeable.</summary>
    public string Fingerprint => FingerprintOf(DeviceKey);

    /// <summary>Whether this sign-in has been open longer than its time-out.</summary>
    public bool IsExpired(DateTime nowUtc) => nowUtc - StartedUtc > Lifetime;

    /// <summary>Begins a sign-in, generating its key pair and random verifier.</summary>
    public static BrowserSignIn Start(Uri server, string deviceName)
    {
        var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // 32 random bytes make a 43-character base64url verifier.
        string verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        // 18 bytes encode to exactly 24 base64url characters, with no padding to strip.
        string state = Base64Url(RandomNumberGenerator.GetBytes(18));
        return new BrowserSignIn(key, verifier, state, server, deviceName, DateTime.UtcNow);
    }

    /// <summary>A sign-in carrying a key that already exists rather than a freshly generated one — for
    /// testing, which needs a stable key to encrypt its fake data key to.</summary>
    public static BrowserSignIn FromKey(byte[] pkcs8PrivateKey, string verifier, Uri server)
    {
        // Curve comes from the imported PKCS#8 key, not from this call.
        var key = ECDiffieHellman.Create();
        key.ImportPkcs8PrivateKey(pkcs8PrivateKey, out _);
        return new BrowserSignIn(key, verifier, "test-state-0000000000", server, "Test PC", DateTime.UtcNow);
    }

    /// <summary>The address to open in a browser to start this sign-in — carries only the public key and
    /// challenge, which are safe to put somewhere a URL goes.</summary>
    public Uri BrowserUrl
    {
        get
        {
            // Only the device name is escaped; the other values are base64url and already safe in
            // a query string.
            string[] values =
                ["device=" + Uri.EscapeDataString(DeviceName), "key=" + DeviceKey, "challenge=" + Challenge,
                    "state=" + State];
            return new Uri(Server, "/link?" + string.Join('&', values));
        }
    }

    /// <summary>Reads the link the browser sent back, returning its code and the echoed state, or null if
    /// this is not from the dravifen page at all.</summary>
    /// <remarks>The scheme and host are checked first, and the state has to match before its code is
    /// used.</remarks>
    public static (string Code, string State)? ParseLink(string link)
    {
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri)
            || !uri.Scheme.Equals("dravifen", StringComparison.OrdinalIgnoreCase)
            || !uri.Host.Equals("link", StringComparison.OrdinalIgnoreCase))
            return null;

        string? code = null,
            returned = null;
        foreach (string pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] kv = pair.Split('=', 2);
            // A plus is turned into a space before unescaping, as form encoding writes spaces; a
            // key without "=" gets an empty value.
            string value = kv.Length == 2 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
            // When a key repeats, the last value wins.
            if (kv[0] == "code") code = value;
            if (kv[0] == "state") returned = value;
        }

        // Both code and state must be present and non-empty for a result.
        return string.IsNullOrEmpty(code) || string.IsNullOrEmpty(returned) ? null : (code, returned);
    }

    /// <summary>Opens the data key the browser wrapped to this PC's public key.</summary>
    /// <remarks>
    /// The wrapping key is the ECDH secret between the two keys, expanded with HKDF. A wrapped key that
    /// differs by one character fails AES-GCM's authentication rather than decrypting to garbage.
    /// </remarks>
    /// <exception cref="CryptographicException">The wrapping key does not belong to this sign-in, or the
    /// wrapped key was altered.</exception>
    public byte[] OpenDataKey(string browserKey, string sealedKey)
    {
        using var their = ECDiffieHellman.Create();
        their.ImportSubjectPublicKeyInfo(FromBase64Url(browserKey), out _);
        // The raw shared secret is expanded with HKDF before use and zeroed once the key is
        // derived.
        byte[] secret = _key.DeriveRawSecretAgreement(their.PublicKey);
        byte[] wrapping = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, [], LinkInfo);
        CryptographicOperations.ZeroMemory(secret);

        if (!sealedKey.StartsWith("v1.", StringComparison.Ordinal))
            throw new CryptographicException("Unknown sealed key format.");

        // A malformed base64 string throws FormatException here, not CryptographicException.
        byte[] box = Convert.FromBase64String(sealedKey[3..]);
        const int nonceSize = 12, tagSize = 16;
        if (box.Length < nonceSize + tagSize) throw new CryptographicException("Sealed key is too short.");

        // The challenge is part of the authenticated data, so a key wrapped for another sign-in cannot
        // be opened.
        byte[] plaintext = new byte[box.Length - nonceSize - tagSize];
        using var aes = new AesGcm(wrapping, tagSize);
        // The tag is read from the last 16 bytes, the ciphertext from between nonce and tag.
        aes.Decrypt(box.AsSpan(0, nonceSize), box.AsSpan(nonceSize, plaintext.Length),
            box.AsSpan(box.Length - tagSize), plaintext, Encoding.ASCII.GetBytes(Challenge));
        // Zeroed only when decryption succeeds; a failed decrypt leaves this method by the
        // exception first.
        CryptographicOperations.ZeroMemory(wrapping);
        return plaintext;
    }

    /// <summary>Eight digits derived from a device public key, so two people can compare them aloud
    /// without reading two long strings.</summary>
    public static string FingerprintOf(string deviceKey)
    {
        // The hash covers the decoded SPKI bytes, so both sides must hash the same encoding of the
        // key.
        byte[] hash = SHA256.HashData(FromBase64Url(deviceKey));
        // The first four hash bytes form a big-endian uint, cut to eight decimal digits; for
        // example 123456789 becomes 23456789.
        uint value = (uint)((hash[0] << 24) | (hash[1] << 16) | (hash[2] << 8) | hash[3]) % 100_000_000;
        // D8 keeps leading zeros, so 42 shows as "0000 0042".
        string text = value.ToString("D8", CultureInfo.InvariantCulture);
        return text[..4] + " " + text[4..];
    }

    /// <summary>Base64url, the encoding every dravifen link and challenge uses: URL-safe and unpadded.</summary>
    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Reverses <see cref="Base64Url"/>.</summary>
    public static byte[] FromBase64Url(string text)
    {
        string padded = text.Replace('-', '+').Replace('_', '/');
        // Restores padding: a 43-character string gets one "=", 42 gets two, a multiple of four
        // gets none.
        return Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
    }

    /// <summary>Releases the private key. Call once the data key has been opened.</summary>
    public void Dispose() => _key.Dispose();
}
