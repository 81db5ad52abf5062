/*
 * Records of backup agents linked to a control-center client, wrapped in a versioned document
 * whose schema version defaults to 1.
 */
using System;
using System.Collections.Generic;

namespace Shared.Contracts.Models;

public sealed class LinkedBackupAgentRecord
{
    public string AgentId { get; set; } = "";
    public string ParentControlCenterClientId { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string HostOrIp { get; set; } = "";
    public string? AgentVersion { get; set; }
    /// <summary>
    /// Timestamps here are DateTimeOffset, unlike the DateTime fields in the other agent DTOs.
    /// </summary>
    public DateTimeOffset LastSeenUtc { get; set; }
    public DateTimeOffset? LastBackupUtc { get; set; }
    public string? LastBackupStatus { get; set; }
    public string? LastError { get; set; }
    public AgentBackupPathMode LastBackupMode { get; set; }
    /// <summary>
    /// New records start enabled.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    public string? Notes { get; set; }
}

public sealed class LinkedBackupAgentsDocument
{
    public int SchemaVersion { get; set; } = 1;
    public List<LinkedBackupAgentRecord> Agents { get; set; } = new();
}
