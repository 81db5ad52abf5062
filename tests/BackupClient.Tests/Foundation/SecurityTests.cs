/*
 * Exercises the shared security services with random keys. AES encryption must round-trip and must
 * throw on a wrong key or altered bytes. HMAC verification must reject changed data or a different
 * key. Password verification must reject a case change or a malformed stored value.
 */
using System.Security.Cryptography;
using System.Text;
using Shared.Security.Encryption;
using Shared.Security.Hashing;
using Shared.Security.Integrity;
using Xunit;

namespace BackupClient.Tests.Foundation;

public class SecurityTests
{
    [Fact]
    public void Aes_round_trip_and_wrong_key_or_tampered_payload_fail()
    {
        var aes = new AesEncryptionService();
        var (key, iv) = aes.GenerateKeyAndIV();
        var plain = Encoding.UTF8.GetBytes("yedek parçası");

        var cipher = aes.Encrypt(plain, key, iv);
        Assert.Equal(plain, aes.Decrypt(cipher, key, iv));

        var (otherKey, _) = aes.GenerateKeyAndIV();
        Assert.ThrowsAny<CryptographicException>(() => aes.Decrypt(cipher, otherKey, iv));

        // Flipping one bit of the first byte must make decryption throw rather than return altered
        // plaintext.
        cipher[0] ^= 0x01;
        Assert.ThrowsAny<CryptographicException>(() => aes.Decrypt(cipher, key, iv));
    }

    [Fact]
    public void Hmac_verifies_only_the_original_data()
    {
        var hmac = new HmacIntegrityService();
        var key = RandomNumberGenerator.GetBytes(32);
        var data = Encoding.UTF8.GetBytes("manifest");
        var tag = hmac.ComputeHmac(data, key);

        Assert.True(hmac.VerifyHmac(data, key, tag));
        Assert.False(hmac.VerifyHmac(Encoding.UTF8.GetBytes("manifest!"), key, tag));
        Assert.False(hmac.VerifyHmac(data, RandomNumberGenerator.GetBytes(32), tag));
    }

    [Fact]
    public void Password_hash_verifies_right_password_only()
    {
        var hasher = new PasswordHasher();
        var stored = hasher.HashPassword("Gizli-123");

        Assert.True(hasher.VerifyPassword("Gizli-123", stored));
        // Verification is case-sensitive.
        Assert.False(hasher.VerifyPassword("gizli-123", stored));
        // A stored value that is not in hash format yields false rather than an exception.
        Assert.False(hasher.VerifyPassword("Gizli-123", "bozuk-değer"));
    }
}
