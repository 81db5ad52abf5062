/*
 * Contract for a global update lock exposing its locked state, the active update response, and
 * Activate and Clear.
 */
using Shared.Contracts.DTOs;

namespace BackupClient.Core.Services;

public interface IGlobalUpdateGuard
{
    bool IsLocked { get; }

    UpdateCheckResponse? Current { get; }

    void Activate(UpdateCheckResponse response);

    void Clear();
}
