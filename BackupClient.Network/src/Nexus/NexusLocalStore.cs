using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BackupClient.Network.Nexus;

/// <summary>
/// Files of the Nexus client (state with the device key, queued events) kept machine-wide,
/// encrypted with DPAPI (LocalMachine), so the service and the Control Center share them.
/// </summary>
public sealed class NexusLocalStore
{
    private readonly string _directory;

    public NexusLocalStore(string directory) => _directory = directory;

    /// <summary>
    /// Takes an exclusive lock file in the store folder; the lease is released when disposed. Other
    /// processes and other instances wait until then.
    /// </summary>
    public async Task<IDisposable> LockAsync(CancellationToken ct, string name)
    {
        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, name);
        while (true)
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                await Task.Delay(50, ct).ConfigureAwait(false);
            }
        }
    }

    public T? Read<T>(string name)
    {
        var path = Path.Combine(_directory, name);
        if (!File.Exists(path)) return default;
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(name), DataProtectionScope.LocalMachine);
        return JsonSerializer.Deserialize<T>(plain, NexusProtocol.Json);
    }

    public void Write<T>(string name, T value)
    {
        Directory.CreateDirectory(_directory);
        var target = Path.Combine(_directory, name);
        var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value, NexusProtocol.Json), Entropy(name), DataProtectionScope.LocalMachine);
        // Written to a unique temporary file and moved over the target, so a reader never sees a
        // half-written file.
        ClientApiCredentials.AtomicWrite(target, bytes);
    }

    // The file name is the DPAPI entropy, so a file copied under another name fails to decrypt.
    private static byte[] Entropy(string name) => Encoding.UTF8.GetBytes("JalriDex.Nexus|" + name);
}
