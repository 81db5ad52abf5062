using System.Security.Cryptography;
using Shared.Contracts.Interfaces;

namespace Shared.Security.Encryption;

/// <summary>
/// AES-256-GCM: the output is the ciphertext followed by the 16-byte tag, so a wrong key or an
/// altered payload fails to decrypt instead of returning garbage.
/// </summary>
public sealed class AesEncryptionService : IEncryptionService
{
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public byte[] Encrypt(byte[] data, byte[] key, byte[] iv)
    {
        var output = new byte[data.Length + TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(iv, data, output.AsSpan(0, data.Length), output.AsSpan(data.Length));
        return output;
    }

    /// <exception cref="CryptographicException">Wrong key or IV, or the payload was changed.</exception>
    public byte[] Decrypt(byte[] data, byte[] key, byte[] iv)
    {
        if (data.Length < TagSize)
            throw new CryptographicException("Şifreli veri eksik.");

        var plain = new byte[data.Length - TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(iv, data.AsSpan(0, plain.Length), data.AsSpan(plain.Length), plain);
        return plain;
    }

    public (byte[] Key, byte[] IV) GenerateKeyAndIV() =>
        (RandomNumberGenerator.GetBytes(KeySize), RandomNumberGenerator.GetBytes(NonceSize));
}
