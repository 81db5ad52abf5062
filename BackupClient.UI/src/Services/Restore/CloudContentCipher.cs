namespace BackupClient.UI.Services;

/// <summary>
/// Tells a cloud delete what to keep of the deleted content. The restore page deletes for good
/// ("Kalıcı Sil"), so nothing is kept: the value is empty and the Drive file is removed rather
/// than moved to the trash.
/// </summary>
public sealed class CloudContentCipher
{
    public Task<string> GetKeepCipherForDeleteAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(string.Empty);
    }
}
