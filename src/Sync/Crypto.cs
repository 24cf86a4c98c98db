using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Konscious.Security.Cryptography;

namespace Dravifen.Core.Sync;

/// <summary>The key-derivation parameters the server recorded for an account at registration.</summary>
/// <param name="Algorithm">The key-derivation algorithm's name.</param>
/// <param name="Salt">The salt, base64-encoded.</param>
/// <param name="Memory">The memory cost.</param>
/// <param name="Iterations">The number of iterations.</param>
/// <param name="Parallelism">The degree of parallelism.</param>
public sealed record KdfParameters(string Algorithm, string Salt, int Memory, int Iterations, int Parallelism);

/// <summary>Cryptography for the account service's zero-knowledge sync protocol.</summary>
/// <remarks>
/// Argon2id turns the password into a master key locally; <c>authHash</c> is derived from that master
/// key and sent in place of the password; the master key separately unwraps the data key; and an item
/// key derived from the data key seals and opens individual records with AES-256-GCM.
/// </remarks>
public static class AccountCrypto
{
    /// <summary>HKDF context for wrapping the data key under the master key.</summary>
    private static readonly byte[] WrapInfo = Encoding.UTF8.GetBytes("dravifen-wrap-v1");

    /// <summary>HKDF context for deriving the item key from the data key.</summary>
    private static readonly byte[] ItemInfo = Encoding.UTF8.GetBytes("dravifen-items-v1");

    /// <summary>The prefix naming the sealed-value format, so a value can be told apart from the
    /// plaintext it replaced.</summary>
    private const string Prefix = "v1.";

    /// <summary>
    /// GCM uses a 12-byte nonce and a full 16-byte tag; Seal and Open must agree on both, as the
    /// box layout depends on them.
    /// </summary>
    private const int NonceSize = 12, TagSize = 16;

    /// <summary>Sealed items are padded to a multiple of this many bytes before encryption, so the
    /// ciphertext length reveals roughly how large a shortcut or snippet is but not its exact content.</summary>
    private const int ItemPadding = 256;

    // Item bodies are serialized with relaxed escaping, so non-ASCII text is written as is.
    private static readonly JsonSerializerOptions ItemJson =
        new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Derives the 32-byte master key from the password with the parameters the server recorded
    /// at registration — the same memory cost, iterations, parallelism and salt every client must use.</summary>
    /// <exception cref="NotSupportedException">The server named a key-derivation algorithm this client
    /// does not implement.</exception>
    public static byte[] DeriveMasterKey(string password, KdfParameters kdf)
    {
        // The name is compared without regard to case, so "Argon2id" from the server is accepted
        // too.
        if (!string.Equals(kdf.Algorithm, "argon2id", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"Unsupported key derivation '{kdf.Algorithm}'.");

        // The password is encoded as UTF-8 here and in DeriveAuthHash; another encoding would give
        // every client a different key for the same password.
        using var argon = new Argon2id(Encoding.UTF8.GetBytes(password))
        {
            Salt = Convert.FromBase64String(kdf.Salt),
            MemorySize = kdf.Memory,
            Iterations = kdf.Iterations,
            DegreeOfParallelism = kdf.Parallelism,
        };
        // 32 bytes gives a key of the size AES-256 and HKDF expect below.
        return argon.GetBytes(32);
    }

    /// <summary>A proof of password knowledge sent to the server in place of the password itself.</summary>
    /// <remarks>A single PBKDF2-SHA256 round over the master key, salted with the password. The costly
    /// work was already done when deriving the master key.</remarks>
    public static string DeriveAuthHash(byte[] masterKey, string password)
    {
        // Only one round, because the master key already carries the Argon2id cost; changing the
        // round count or length changes every stored authHash.
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(masterKey, Encoding.UTF8.GetBytes(password), 1,
            HashAlgorithmName.SHA256, 32);
        return Convert.ToBase64String(hash);
    }

    /// <summary>Recovers the 32-byte data key by opening the <em>wrapped key</em> the server stores.</summary>
    /// <exception cref="CryptographicException">The master key is wrong, which means the password is
    /// wrong — AES-GCM fails authentication rather than producing garbage.</exception>
    public static byte[] UnwrapDataKey(byte[] masterKey, string wrapped) =>
        Open(HKDF.DeriveKey(HashAlgorithmName.SHA256, masterKey, 32, [], WrapInfo), wrapped, []);

    /// <summary>The key that seals synced items. Derived rather than wrapped and stored, so the server
    /// never holds it.</summary>
    public static byte[] ItemKey(byte[] dataKey) => HKDF.DeriveKey(HashAlgorithmName.SHA256, dataKey, 32, [], ItemInfo);

    /// <summary>Encrypts a synced item body, padding it first so the ciphertext's length reveals only a
    /// rough size.</summary>
    /// <remarks>Padding happens here rather than being left to each caller so no part of the client can
    /// accidentally seal an item without it. The padding is spaces, which the JSON parser skips on
    /// open.</remarks>
    public static string SealItem(byte[] itemKey, Guid id, JsonElement value)
    {
        byte[] raw = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, ItemJson));
        // One byte is always added before rounding, so a body of exactly 256 bytes pads to 512,
        // and a 10-byte body to 256; the length is never zero.
        byte[] padded = new byte[((raw.Length + 1 + ItemPadding - 1) / ItemPadding) * ItemPadding];
        // The whole buffer is filled with spaces first, then the JSON overwrites its start,
        // leaving only trailing whitespace.
        Array.Fill(padded, (byte)0x20);
        raw.CopyTo(padded, 0);
        return Seal(itemKey, padded, AssociatedData(id));
    }

    /// <summary>Opens a sealed item body, returning a copy that stays valid after the document is
    /// disposed.</summary>
    public static JsonElement OpenItem(byte[] itemKey, Guid id, string sealedText)
    {
        // Binding the id means a wrong id fails here with a CryptographicException, before any
        // parsing.
        byte[] padded = Open(itemKey, sealedText, AssociatedData(id));
        using var document = JsonDocument.Parse(padded);
        // Clone is needed because the element would otherwise point into the document disposed at
        // the end of this method.
        return document.RootElement.Clone();
    }

    /// <summary>The item's id, bound into the authenticated data of every item seal.</summary>
    /// <remarks>Two ids never decrypt as each other: a value sealed for one item cannot be substituted
    /// server-side as another.</remarks>
    private static byte[] AssociatedData(Guid id) => Encoding.UTF8.GetBytes(id.ToString("D").ToLowerInvariant());

    /// <summary>Seals with AES-GCM, binding <paramref name="associatedData"/> so the ciphertext cannot be
    /// moved under a different context.</summary>
    /// <returns>
    /// <c>v1.</c> followed by base64 of <c>nonce || ciphertext || tag</c>. The nonce is random per seal.
    /// </returns>
    private static string Seal(byte[] key, byte[] plaintext, byte[] associatedData)
    {
        // Layout is nonce, then ciphertext of the same length as the plaintext, then tag; Open
        // reads the same offsets.
        var box = new byte[NonceSize + plaintext.Length + TagSize];
        var nonce = box.AsSpan(0, NonceSize);
        // A fresh random nonce per seal keeps GCM from reusing a nonce under the same key.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plaintext, box.AsSpan(NonceSize, plaintext.Length),
            box.AsSpan(NonceSize + plaintext.Length), associatedData);
        return Prefix + Convert.ToBase64String(box);
    }

    /// <summary>Opens a value produced by <see cref="Seal"/>.</summary>
    /// <exception cref="CryptographicException">The key or associated data is wrong, or the ciphertext
    /// was altered. AES-GCM authenticates, so tampering is detected rather than decrypted into garbage —
    /// which is why this throws instead of returning something.</exception>
    private static byte[] Open(byte[] key, string sealedText, byte[] associatedData)
    {
        // Ordinal comparison so culture rules cannot make another prefix match.
        if (!sealedText.StartsWith(Prefix, StringComparison.Ordinal))
            throw new CryptographicException("Unknown sealed value format.");

        byte[] box;
        try
        {
            box = Convert.FromBase64String(sealedText[Prefix.Length..]);
        }
        catch (FormatException ex)
        {
            // Wrapping the format error keeps every failure of Open to the single exception type
            // callers catch.
            throw new CryptographicException("Sealed value is not valid base64.", ex);
        }

        // 28 bytes is an empty plaintext; anything shorter cannot hold a nonce and tag.
        if (box.Length < NonceSize + TagSize)
            throw new CryptographicException("Sealed value is too short.");

        int length = box.Length - NonceSize - TagSize;
        var plaintext = new byte[length];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(box.AsSpan(0, NonceSize), box.AsSpan(NonceSize, length),
            box.AsSpan(NonceSize + length), plaintext, associatedData);
        return plaintext;
    }
}
