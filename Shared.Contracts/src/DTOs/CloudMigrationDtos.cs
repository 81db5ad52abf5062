/*
 * Wire envelopes for cloud migration commands: a poll reply lists commands with an optional poll
 * delay, a result envelope reports success or an error for one command id, and a confirm envelope
 * carries a version string.
 */
using System;
using System.Collections.Generic;

namespace Shared.Contracts.DTOs;

public sealed class ClientCloudMigrationCommandEnvelope
{
    public List<ClientCloudMigrationCommandItem> Commands { get; set; } = [];
    public int? PollAfterSeconds { get; set; }
}

public sealed class ClientCloudMigrationCommandItem
{
    public long Id { get; set; }
    /// <summary>
    /// Kind is a raw byte and BlobJson is unparsed JSON text; the handler interprets both.
    /// </summary>
    public byte Kind { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    public string BlobJson { get; set; } = null!;
}

public sealed class ClientCloudMigrationResultEnvelope
{
    public long CommandId { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public sealed class ClientCloudMigrationConfirmEnvelope
{
    public string MigrationVersion { get; set; } = null!;
}
