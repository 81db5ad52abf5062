using System.Text.Json.Serialization;

namespace Shared.Contracts.RemoteAgentUpdate
{
    /// <summary>RUR-* — Distribütör güncelleme servisi <c>GET /api/update/Setup.exe.update</c> JSON (şema v1).</summary>
    public sealed class SqlClientUpdateStatus
    {
        /// <summary>
        /// All fields are nullable because the service may omit any of them; a check can only be
        /// made once a caller confirms they are present.
        /// </summary>
        public string? LatestVersion { get; set; }
        public string? DownloadUrl { get; set; }
        /// <summary>
        /// Null means the service did not report whether the file exists, which is not the same as
        /// false.
        /// </summary>
        public bool? FileExists { get; set; }

        /// <summary>İsteğe bağlı: manifest’i oluşturan makinedeki exe SHA256 (hex 64).</summary>
        [JsonPropertyName("sha256")]
        public string? Sha256 { get; set; }

        /// <summary>İsteğe bağlı: RSA-PSS (SHA256), Base64 — kanonik: latestVersion \\n downloadUrl \\n sha256lower.</summary>
        [JsonPropertyName("sha256Signature")]
        public string? Sha256Signature { get; set; }
    }
}
