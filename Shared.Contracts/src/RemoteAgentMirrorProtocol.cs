/*
 * Holds one integer constant, currently 2, for the mirror protocol version.
 */
namespace Shared.Contracts;

public static class RemoteAgentMirrorProtocol
{
    public const int Version = 2;
}
