/*
 * Encrypts and decrypts XML elements with AES, using one process-wide key and IV. SetKey and SetIv
 * must both be called first, otherwise either operation throws InvalidOperationException.
 */
using System.Security.Cryptography;
using System.Xml.Linq;

internal static class XmlEncryptionHelper
{
    private static Func<byte[]>? _key;
    private static Func<byte[]>? _iv;

    internal static void SetKey(byte[] key)
        => _key = () => key;

    internal static void SetIv(byte[] iv)
        => _iv = () => iv;

    public static byte[] Encrypt(XElement element)
    {
        if (_key is null || _iv is null)
        {
            throw new InvalidOperationException("Encryption KEY and IV required for encryption.");
        }

        using var aes = Aes.Create();
        // With AES the key must be 16, 24 or 32 bytes and the IV 16 bytes, or this call throws.
        using var encryptor = aes.CreateEncryptor(_key(), _iv());
        using var stream = new MemoryStream();
        using var cryptoStream = new CryptoStream(stream, encryptor, CryptoStreamMode.Write);
        element.Save(cryptoStream);
        // Writes the final padded block; without it the output would lack its last bytes.
        cryptoStream.FlushFinalBlock();
        stream.Position = 0;
        return stream.ToArray();
    }

    public static XElement Decrypt(byte[] data)
    {
        if (_key is null || _iv is null)
        {
            throw new InvalidOperationException("Encryption KEY and IV required for decryption.");
        }

        using var aes = Aes.Create();
        using var decryptor = aes.CreateDecryptor(_key(), _iv());
        using var stream = new MemoryStream();
        using (var cryptoStream = new CryptoStream(stream, decryptor, CryptoStreamMode.Write))
        {
            // The ciphertext is pushed through the decryptor into memory. A wrong key or IV
            // usually makes FlushFinalBlock throw on bad padding before any XML is parsed.
            cryptoStream.Write(data);
            cryptoStream.FlushFinalBlock();
            stream.Position = 0;
            return XElement.Load(stream);
        }
    }
}
