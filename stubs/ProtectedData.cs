// Stand-in for DPAPI (System.Security.Cryptography.ProtectedData), which only Windows has. It is
// compiled into non-Windows builds in place of the package. The bytes really are protected: AES-GCM
// under a random 256-bit key made on first use and kept in a file that only the current user can
// read (the app's "secure" folder). Unprotect rejects data that this key did not protect.
using RalbeTec.Services;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly object KeyLock = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[userData.Length];
        using (var aes = new AesGcm(GetKey(), TagSize))
        {
            aes.Encrypt(nonce, userData, cipher, tag, AssociatedData(optionalEntropy, scope));
        }

        // Layout: scope (1 byte), nonce, tag, ciphertext.
        return [(byte)scope, .. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 1 + NonceSize + TagSize || encryptedData[0] != (byte)scope)
        {
            throw new CryptographicException("The data was not protected for this scope.");
        }

        var nonce = encryptedData.AsSpan(1, NonceSize);
        var tag = encryptedData.AsSpan(1 + NonceSize, TagSize);
        var cipher = encryptedData.AsSpan(1 + NonceSize + TagSize);
        var plain = new byte[cipher.Length];
        using var aes = new AesGcm(GetKey(), TagSize);
        // Throws AuthenticationTagMismatchException (a CryptographicException) for foreign data.
        aes.Decrypt(nonce, cipher, tag, plain, AssociatedData(optionalEntropy, scope));
        return plain;
    }

    private static byte[] AssociatedData(byte[]? entropy, DataProtectionScope scope) => [(byte)scope, .. entropy ?? []];

    private static byte[] GetKey()
    {
        lock (KeyLock)
        {
            var path = Path.Combine(AppPaths.SecureDirectory, "protected-data.key");
            if (File.Exists(path))
            {
                return File.ReadAllBytes(path);
            }

            Directory.CreateDirectory(AppPaths.SecureDirectory);
            var key = RandomNumberGenerator.GetBytes(32);
            var options = new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            };
            using (var stream = new FileStream(path, options))
            {
                stream.Write(key);
            }

            return key;
        }
    }
}
