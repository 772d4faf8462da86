/*
 * Tracks which player pointer is currently recorded as down in each player slot, so a repeated
 * down for the same player in the same slot is reported only once until revival or Clear.
 */
using System.Collections.Generic;

namespace AldeTor;

internal sealed class MELDARIADeathCycleState
{
    private readonly Dictionary<int, nint> _downPlayers = new();

    internal bool TryDown(int slot, nint player)
    {
        if (slot < 0 || slot >= MELDARIALimits.MaxPlayers || player == nint.Zero)
            return false;

        // Only an identical pointer counts as a repeat; a different pointer in an already recorded
        // slot replaces the entry and returns true.
        if (_downPlayers.TryGetValue(slot, out var existing) && existing == player)
            return false;

        _downPlayers[slot] = player;
        return true;
    }

    internal void OnRevived(int slot, nint player)
    {
        if (_downPlayers.TryGetValue(slot, out var existing) && existing == player)
            _downPlayers.Remove(slot);
    }

    internal void Clear()
    {
        _downPlayers.Clear();
    }
}
