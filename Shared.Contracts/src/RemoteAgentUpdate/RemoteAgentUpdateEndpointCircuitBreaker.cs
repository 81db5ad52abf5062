/*
 * Tracks consecutive failures per endpoint in one process-wide dictionary guarded by a single
 * lock, and tells callers whether to skip an endpoint. Callers ask ShouldSkip before a request and
 * then report the outcome through RecordSuccess or RecordFailure. Keys are trimmed and compared
 * case-insensitively, and an expired blacklist is cleared the next time ShouldSkip sees it.
 */
using System;
using System.Collections.Generic;

namespace Shared.Contracts.RemoteAgentUpdate;

/// <summary>
/// After three consecutive failures for the same normalized "origin",
/// that origin is blacklisted for five minutes.
/// </summary>
public static class RemoteAgentUpdateEndpointCircuitBreaker
{
    private const int FailureThreshold = 3;
    private static readonly TimeSpan BlacklistDuration = TimeSpan.FromMinutes(5);

    private static readonly object Gate = new();
    private static readonly Dictionary<string, CircuitState> States = new(StringComparer.OrdinalIgnoreCase);

    private sealed class CircuitState
    {
        public int ConsecutiveFailures;
        public DateTimeOffset? BlacklistUntilUtc;
    }

    /// <summary>Clears state (tests).</summary>
    public static void ResetAll()
    {
        lock (Gate)
        {
            States.Clear();
        }
    }

    public static bool ShouldSkip(string normalizedBaseUrl, out DateTimeOffset? blacklistUntilUtc)
    {
        blacklistUntilUtc = null;
        var key = NormalizeKey(normalizedBaseUrl);
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }

        lock (Gate)
        {
            if (!States.TryGetValue(key, out var s))
            {
                return false;
            }

            var now = DateTimeOffset.UtcNow;
            if (s.BlacklistUntilUtc is { } until && now < until)
            {
                blacklistUntilUtc = until;
                return true;
            }

            if (s.BlacklistUntilUtc is { } until2 && now >= until2)
            {
                // An expired blacklist is dropped here, so the endpoint starts counting again from
                // zero.
                s.BlacklistUntilUtc = null;
                s.ConsecutiveFailures = 0;
            }

            return false;
        }
    }

    public static void RecordSuccess(string normalizedBaseUrl)
    {
        var key = NormalizeKey(normalizedBaseUrl);
        if (string.IsNullOrEmpty(key))
        {
            return;
        }

        lock (Gate)
        {
            // Replacing the state also lifts an active blacklist.
            States[key] = new CircuitState { ConsecutiveFailures = 0, BlacklistUntilUtc = null };
        }
    }

    public static void RecordFailure(string normalizedBaseUrl)
    {
        var key = NormalizeKey(normalizedBaseUrl);
        if (string.IsNullOrEmpty(key))
        {
            return;
        }

        lock (Gate)
        {
            if (!States.TryGetValue(key, out var s))
            {
                // The first failure creates the entry with a count of 1 instead of incrementing.
                States[key] = new CircuitState { ConsecutiveFailures = 1 };
                return;
            }

            // Failures during an active blacklist are ignored, so they neither extend it nor count
            // toward the next one.
            if (s.BlacklistUntilUtc is { } until && DateTimeOffset.UtcNow < until)
            {
                return;
            }

            s.ConsecutiveFailures++;
            // For example, failures 1, 2 and 3 set the blacklist to now plus five minutes and
            // reset the count, so three more failures are needed after it expires.
            if (s.ConsecutiveFailures >= FailureThreshold)
            {
                s.BlacklistUntilUtc = DateTimeOffset.UtcNow.Add(BlacklistDuration);
                s.ConsecutiveFailures = 0;
            }
        }
    }

    private static string NormalizeKey(string baseUrl)
    {
        var s = (baseUrl ?? "").Trim().TrimEnd('/');
        return s.Length == 0 ? "" : s;
    }
}
