namespace Shared.Contracts;

/// <summary>SQL localhost agent: shared secret varsayılanı; değer CC JSON / ortam ile geçilmelidir.</summary>
public static class SqlClientAgentDefaults
{
    /// <summary>
    /// Empty on purpose; the real secret has to be supplied through CC JSON or the environment.
    /// </summary>
    public const string DefaultSharedSecret = "";
}
