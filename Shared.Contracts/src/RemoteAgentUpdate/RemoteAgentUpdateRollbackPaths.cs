/*
 * Computes paths under the SQL client data root's "updates" folder: a new staging directory name
 * on each call, plus fixed cache paths for the last good MSI and its version text. None of these
 * methods creates a directory.
 */
using System;
using System.IO;

namespace Shared.Contracts.RemoteAgentUpdate;

/// <summary>Yerel güncelleme kökü altında hazırlama dizini ve "son bilinen iyi" kurulu paket yolları.</summary>
public static class RemoteAgentUpdateRollbackPaths
{
    public static string UpdatesRoot()
        => Path.Combine(JalriDexEnvironment.SqlClientDataRoot(), "updates");

    /// <summary>
    /// A UTC yyyyMMdd_HHmmss stamp plus the first 8 hex characters of a new GUID, so two calls in
    /// the same second still get different directories.
    /// </summary>
    public static string StagingSessionDirectory()
        => Path.Combine(UpdatesRoot(), "staging", DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")[..8]);

    public static string LastGoodMsiPath()
        => Path.Combine(UpdatesRoot(), "cache", "last_good.msi");

    public static string LastGoodVersionPath()
        => Path.Combine(UpdatesRoot(), "cache", "last_good.version.txt");
}
