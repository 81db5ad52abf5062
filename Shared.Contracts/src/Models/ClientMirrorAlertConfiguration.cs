/*
 * Settings tree for mirror-backup alerts: a storage root, global options and a list of per-dealer
 * settings. The global options hold email and WhatsApp channels, a severity floor, a rate limit
 * and per-status switches. Every nested object and list is initialised, so a new configuration has
 * no null branches.
 */
using System.Collections.Generic;

namespace Shared.Contracts.Models
{
    public sealed class ClientMirrorAlertConfiguration
    {
        public MirrorAlertOptions Options { get; set; } = new();

        public MirrorAlertGlobalOptions Global { get; set; } = new();

        public List<DealerMirrorAlertSettings> Dealers { get; set; } = new();
    }

    public sealed class MirrorAlertOptions
    {
        public string AlertStorageRootPath { get; set; } = string.Empty;
    }

    public sealed class MirrorAlertGlobalOptions
    {
        /// <summary>
        /// Off by default; it is the only bool in the global options that starts false.
        /// </summary>
        public bool AutoRecoveryFullBackupAfterThreeConsecutiveValidationFailures { get; set; } = false;

        public MirrorAlertEmailChannelSettings Email { get; set; } = new();

        public MirrorAlertWhatsAppChannelSettings WhatsApp { get; set; } = new();

        /// <summary>Varsayılan Info.</summary>
        public string MinimumSeverity { get; set; } = "Info";

        public int DefaultRateLimitMinutes { get; set; } = 5;

        /// <summary>
        /// All five AlertOn switches default to true, so every listed outcome alerts until it is
        /// turned off.
        /// </summary>
        public bool AlertOnCompleted { get; set; } = true;
        public bool AlertOnCompletedButStale { get; set; } = true;
        public bool AlertOnValidationFailed { get; set; } = true;
        public bool AlertOnFailed { get; set; } = true;
        public bool AlertOnUnknown { get; set; } = true;
    }

    public sealed class MirrorAlertEmailChannelSettings
    {
        public bool Enabled { get; set; }

        public string To { get; set; } = string.Empty;

        public string Cc { get; set; } = string.Empty;

        public string From { get; set; } = string.Empty;

        public string SmtpHost { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to 587, the usual SMTP submission port, paired with UseSsl defaulting to true.
        /// </summary>
        public int SmtpPort { get; set; } = 587;

        public string Username { get; set; } = string.Empty;

        public string Password { get; set; } = string.Empty;

        public bool UseSsl { get; set; } = true;
    }
}
