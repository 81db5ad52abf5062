/*
 * Encrypts and decrypts bytes with a caller-supplied key and IV, and generates such a pair.
 */
namespace Shared.Contracts.Interfaces;

public interface IEncryptionService
{
    byte[] Encrypt(byte[] data, byte[] key, byte[] iv);
    byte[] Decrypt(byte[] data, byte[] key, byte[] iv);
    (byte[] Key, byte[] IV) GenerateKeyAndIV();
}
