using System.Security.Cryptography;
using System.Text;
using GALRALIX.Connector.Application.Abstractions;

namespace GALRALIX.Connector.Service.Security;

/// <summary>
/// Keeps each secret in its own file under <paramref name="path"/>, encrypted with Windows data
/// protection for the machine, so the service account and an administrator on the same computer
/// can read it while a copied folder cannot be read on another computer.
/// </summary>
public sealed class DpapiSecretStore(string path) : ISecretStore
{
    // Ties the encrypted files to this store, so another program's DPAPI blobs cannot be swapped in.
    private static readonly byte[] Entropy = "GALRALIX.Connector.Secrets.v1"u8.ToArray();
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task SetAsync(string name, string secret, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(secret);
        var file = FileFor(name);
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.LocalMachine);
        await _gate.WaitAsync(ct);
        try
        {
            Directory.CreateDirectory(path);
            // Written beside the target and moved over it, so a crash never leaves half a secret.
            var temp = file + ".tmp";
            await File.WriteAllBytesAsync(temp, protectedBytes, ct);
            File.Move(temp, file, true);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<string?> GetAsync(string name, CancellationToken ct = default)
    {
        var file = FileFor(name);
        if (!File.Exists(file)) return null;
        var bytes = await File.ReadAllBytesAsync(file, ct);
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.LocalMachine));
    }

    public async Task DeleteAsync(string name, CancellationToken ct = default)
    {
        var file = FileFor(name);
        await _gate.WaitAsync(ct);
        try
        {
            // File.Delete ignores a missing file but not a missing folder, which is the state before any secret.
            if (File.Exists(file)) File.Delete(file);
        }
        finally
        {
            _gate.Release();
        }
    }

    private string FileFor(string name)
    {
        // Names come from code, never from users; anything that could leave the folder is refused.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 100 || !name.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-') || name.StartsWith('.'))
            throw new ArgumentException("Nome de segredo inválido.", nameof(name));
        return Path.Combine(path, name + ".secret");
    }
}
