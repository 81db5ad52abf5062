namespace Shared.Contracts;

/// <summary>
/// Detects a developer machine for relaxed HTTPS validation (self-signed / partial chains). Never for production clients.
/// </summary>
public static class RemoteAgentDevelopmentEnvironment
{
    public static bool IsDevelopment()
    {
        // Either variable set to Development enables it, case-insensitive; unset counts as not
        // Development.
        if (string.Equals(
                Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT"),
                "Development",
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(
                Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"),
                "Development",
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>Same as <see cref="IsDevelopment"/> but also enables Development when <c>appsettings.Development.json</c> exists next to the EXE (hostless clients).</summary>
    public static bool IsDevelopmentForHostlessProcess(string applicationBaseDirectory)
    {
        if (IsDevelopment())
            return true;

        try
        {
            // The marker file alone turns on Development, so it must never ship with a release.
            return File.Exists(Path.Combine(applicationBaseDirectory, "appsettings.Development.json"));
        }
        catch
        {
            // Any failure while probing the path counts as not Development.
            return false;
        }
    }
}
