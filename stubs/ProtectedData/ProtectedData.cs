// Stand-in for Windows data protection (DPAPI, package System.Security.Cryptography.ProtectedData); not part of
// the product. The service compiles this file instead of the package on non-Windows builds. It encrypts for real
// with AES-GCM under a random key kept in a file under the connector's data root, so secrets never sit in plain
// text; unlike DPAPI the key is a file, so whoever can read that file can read the secrets.
using GALRALIX.Connector.Service.Hosting;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const byte Version = 1;
    private static readonly object KeyGate = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        var cipher = new byte[userData.Length];
        using (var aes = new AesGcm(LoadKey(), tag.Length))
            aes.Encrypt(nonce, userData, cipher, tag, AssociatedData(optionalEntropy, scope));
        return [Version, .. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        var nonceSize = AesGcm.NonceByteSizes.MaxSize;
        var tagSize = AesGcm.TagByteSizes.MaxSize;
        if (encryptedData.Length < 1 + nonceSize + tagSize || encryptedData[0] != Version)
            throw new CryptographicException("Dados protegidos inválidos.");
        var nonce = encryptedData.AsSpan(1, nonceSize);
        var tag = encryptedData.AsSpan(1 + nonceSize, tagSize);
        var cipher = encryptedData.AsSpan(1 + nonceSize + tagSize);
        var plain = new byte[cipher.Length];
        using var aes = new AesGcm(LoadKey(), tagSize);
        // A wrong key, entropy or scope, or altered bytes, fail the tag check with a CryptographicException, as
        // DPAPI fails on another machine or account.
        aes.Decrypt(nonce, cipher, tag, plain, AssociatedData(optionalEntropy, scope));
        return plain;
    }

    private static byte[] AssociatedData(byte[]? entropy, DataProtectionScope scope) => [(byte)scope, .. entropy ?? []];

    private static byte[] LoadKey()
    {
        var path = Path.Combine(ConnectorPaths.Root, "dpapi-stand-in.key");
        lock (KeyGate)
        {
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // CreateNew never replaces a key another process wrote first; losing the key loses every secret.
                try
                {
                    using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    if (!OperatingSystem.IsWindows())
                        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                    stream.Write(RandomNumberGenerator.GetBytes(32));
                }
                catch (IOException) when (File.Exists(path))
                {
                }
            }
            var key = File.ReadAllBytes(path);
            if (key.Length != 32) throw new CryptographicException("Chave de proteção local inválida.");
            return key;
        }
    }
}
