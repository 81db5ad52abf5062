/*
 * By default it targets port 587, the standard mail submission port, with SSL on; the recipient
 * list starts empty for callers to fill.
 */
namespace Shared.Contracts.Models;

/// <summary>Mail server used for backup and mirror alert notifications.</summary>
public sealed class SmtpSettings
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 587;
    public bool UseSsl { get; set; } = true;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string FromAddress { get; set; } = string.Empty;
    public List<string> ToAddresses { get; set; } = [];
}
