/*
 * Checks the account cryptography against values built the way the other side builds them. A
 * password-derived master key unwraps a data key, an item key seals and opens items bound to their
 * id, and a browser sign-in seals the data key to the device's key through ECDH. The helpers
 * rebuild that format locally: AES-GCM under an HKDF key, with a "v1." prefix. A mismatch in info
 * strings, nonce layout or associated data therefore fails these tests.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dravifen.Core.Sync;

namespace Dravifen.Core.Tests;

public class AccountTests
{
    /// <summary>
    /// One fixed parameter set, so that deriving twice from the same password must give the same
    /// key.
    /// </summary>
    private static readonly KdfParameters Kdf = new("Argon2id", Convert.ToBase64String(new byte[16]), 1024, 2, 1);

    /// <summary>The web app's half: AES-GCM under an HKDF key, as "v1." + base64(nonce, ciphertext, tag).</summary>
    private static string Wrap(byte[] secret, string info, byte[] value, byte[] associatedData)
    {
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, [], Encoding.UTF8.GetBytes(info));
        // The layout is a 12-byte nonce, then ciphertext as long as the value, then a 16-byte tag;
        // for a 32-byte data key the box is 12 + 32 + 16 = 60 bytes.
        var box = new byte[12 + value.Length + 16];
        RandomNumberGenerator.Fill(box.AsSpan(0, 12));
        // The tag size of 16 matches the 16 bytes reserved at the end of box.
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(box.AsSpan(0, 12), value, box.AsSpan(12, value.Length), box.AsSpan(12 + value.Length), associatedData);
        return "v1." + Convert.ToBase64String(box);
    }

    [Fact]
    public void Password_opens_the_account_data_key_and_its_items()
    {
        var dataKey = RandomNumberGenerator.GetBytes(32);
        var masterKey = AccountCrypto.DeriveMasterKey("correct horse", Kdf);
        // The info string and the empty associated data must be the ones UnwrapDataKey expects, or
        // the tag check fails.
        var wrapped = Wrap(masterKey, "dravifen-wrap-v1", dataKey, []);

        Assert.Equal(masterKey, AccountCrypto.DeriveMasterKey("correct horse", Kdf));
        // The auth hash is 32 bytes and is not the master key itself.
        Assert.Equal(32, Convert.FromBase64String(AccountCrypto.DeriveAuthHash(masterKey, "correct horse")).Length);
        Assert.NotEqual(AccountCrypto.DeriveAuthHash(masterKey, "correct horse"), Convert.ToBase64String(masterKey));
        Assert.Equal(dataKey, AccountCrypto.UnwrapDataKey(masterKey, wrapped));

        var itemKey = AccountCrypto.ItemKey(dataKey);
        var id = Guid.NewGuid();
        var item = JsonSerializer.SerializeToElement(new { text = "héllo" });
        var sealedItem = AccountCrypto.SealItem(itemKey, id, item);
        // The sealed text is "v1." plus base64. With the 28 bytes of nonce and tag removed (12 +
        // 16), the ciphertext length is a multiple of 256, so item sizes are padded in 256-byte
        // steps.
        Assert.Equal(0, (Convert.FromBase64String(sealedItem[3..]).Length - 28) % 256);
        Assert.Equal("héllo", AccountCrypto.OpenItem(itemKey, id, sealedItem).GetProperty("text").GetString());
    }

    [Fact]
    public void Wrong_password_other_algorithm_or_moved_item_is_refused()
    {
        var masterKey = AccountCrypto.DeriveMasterKey("correct horse", Kdf);
        var wrapped = Wrap(masterKey, "dravifen-wrap-v1", RandomNumberGenerator.GetBytes(32), []);
        var itemKey = AccountCrypto.ItemKey(RandomNumberGenerator.GetBytes(32));
        var sealedItem = AccountCrypto.SealItem(itemKey, Guid.NewGuid(), JsonSerializer.SerializeToElement(1));

        Assert.ThrowsAny<CryptographicException>(() =>
            AccountCrypto.UnwrapDataKey(AccountCrypto.DeriveMasterKey("wrong horse", Kdf), wrapped));
        Assert.Throws<NotSupportedException>(() => AccountCrypto.DeriveMasterKey("x", Kdf with { Algorithm = "scrypt" }));
        // Opening under a different id fails, so the id takes part in authentication and a sealed
        // item can't be moved to another id.
        Assert.ThrowsAny<CryptographicException>(() => AccountCrypto.OpenItem(itemKey, Guid.NewGuid(), sealedItem));
        // Text that isn't valid base64 must also surface as a CryptographicException, not a
        // FormatException.
        Assert.ThrowsAny<CryptographicException>(() => AccountCrypto.OpenItem(itemKey, Guid.Empty, "v1.not base64"));
    }

    /// <summary>The browser's half: seal the data key to the device key from the sign-in address.</summary>
    private static (string BrowserKey, string Sealed) SealInBrowser(Uri browserUrl, byte[] dataKey)
    {
        // Parameters are split on the first '=' only and are not unescaped; key and challenge are
        // then read by name.
        var query = browserUrl.Query.TrimStart('?').Split('&').Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
        using var device = ECDiffieHellman.Create();
        device.ImportSubjectPublicKeyInfo(BrowserSignIn.FromBase64Url(query["key"]), out _);
        using var browser = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // The raw agreement needs both keys on one curve; the device's curve comes from the public
        // key it imported.
        var secret = browser.DeriveRawSecretAgreement(device.PublicKey);
        // The challenge from the address is the associated data, which ties the sealed key to this
        // one sign-in.
        return (BrowserSignIn.Base64Url(browser.ExportSubjectPublicKeyInfo()),
            Wrap(secret, "dravifen-link-v1", dataKey, Encoding.ASCII.GetBytes(query["challenge"])));
    }

    [Fact]
    public void Browser_sign_in_opens_the_data_key_the_browser_sealed()
    {
        using var signIn = BrowserSignIn.Start(new Uri("https://sync.example"), "Ann's PC");
        var url = signIn.BrowserUrl;
        Assert.Equal("/link", url.AbsolutePath);
        Assert.Contains("device=Ann%27s%20PC", url.Query);

        var dataKey = RandomNumberGenerator.GetBytes(32);
        var (browserKey, sealedKey) = SealInBrowser(url, dataKey);
        // The "+" and "%2F" in the code check that ParseLink decodes both form-style spaces and
        // percent escapes, giving "a b/c".
        var link = BrowserSignIn.ParseLink($"dravifen://link?code=a+b%2Fc&state={signIn.State}");

        Assert.Equal(("a b/c", signIn.State), link);
        Assert.Equal(dataKey, signIn.OpenDataKey(browserKey, sealedKey));
        Assert.Matches(@"^\d{4} \d{4}$", signIn.Fingerprint);
        // The fingerprint is two groups of four digits, and it can be recomputed from the device
        // key alone.
        Assert.Equal(signIn.Fingerprint, BrowserSignIn.FingerprintOf(signIn.DeviceKey));
    }

    [Fact]
    public void Browser_sign_in_refuses_altered_or_foreign_keys_and_links_from_elsewhere()
    {
        using var signIn = BrowserSignIn.Start(new Uri("https://sync.example"), "PC");
        using var other = BrowserSignIn.Start(new Uri("https://sync.example"), "PC");
        var dataKey = RandomNumberGenerator.GetBytes(32);
        var (browserKey, sealedKey) = SealInBrowser(signIn.BrowserUrl, dataKey);
        var box = Convert.FromBase64String(sealedKey[3..]);
        // Offset 20 lies past the 12-byte nonce, inside the ciphertext, so flipping one bit there
        // must break authentication.
        box[20] ^= 1;
        var (foreignKey, foreignSealed) = SealInBrowser(other.BrowserUrl, dataKey);

        Assert.ThrowsAny<CryptographicException>(() => signIn.OpenDataKey(browserKey, "v1." + Convert.ToBase64String(box)));
        // A data key sealed to another sign-in's device key is refused.
        Assert.ThrowsAny<CryptographicException>(() => signIn.OpenDataKey(foreignKey, foreignSealed));
        // Only the "v1." prefix is accepted, even when the body is intact.
        Assert.ThrowsAny<CryptographicException>(() => signIn.OpenDataKey(browserKey, "v2." + sealedKey[3..]));
        Assert.Null(BrowserSignIn.ParseLink("https://link?code=a&state=b"));
        Assert.Null(BrowserSignIn.ParseLink("dravifen://other?code=a&state=b"));
        Assert.Null(BrowserSignIn.ParseLink("dravifen://link?code=a"));
        Assert.Null(BrowserSignIn.ParseLink("not a link"));
        // Expiry is exclusive: exactly StartedUtc + Lifetime still counts as valid, and one second
        // later is expired.
        Assert.False(signIn.IsExpired(signIn.StartedUtc + BrowserSignIn.Lifetime));
        Assert.True(signIn.IsExpired(signIn.StartedUtc + BrowserSignIn.Lifetime + TimeSpan.FromSeconds(1)));
    }
}
