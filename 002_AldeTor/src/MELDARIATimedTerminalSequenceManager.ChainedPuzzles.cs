using System;

namespace AldeTor;
internal sealed partial class MELDARIATimedTerminalSequenceManager
{
    private sealed partial class MELDARIATimedTerminalSequenceRuntime
    {
        /// <summary>
        /// The start puzzle sits at the source terminal and an end-round puzzle at that round's
        /// receiver, the same one ReceiverTerminalIndex names. A puzzle id of 0 means none.
        /// StartFromCommand and ConfirmCurrentRound activate them; their solves start or end the
        /// round.
        /// </summary>
        private void BuildChainedPuzzles()
        {
            _startChainedPuzzle = CreateChainedPuzzle(_def.ChainedPuzzleToStart, _sourceTerminal, "ChainedPuzzleToStart");
            if (_startChainedPuzzle != null)
                _startChainedPuzzle.OnPuzzleSolved += new Action(OnStartChainedPuzzleSolved);

            // Only the first override of each playable round counts, as in GetRoundOverride.
            for (var round = 0; round < _def.NumberOfRounds; round++)
            {
                var puzzleId = MELDARIATimedTerminalSequenceManager.GetRoundOverride(_def, round)?.ChainedPuzzleToEndRound ?? 0;
                var puzzle = CreateChainedPuzzle(puzzleId, _receivers[Math.Min(round, _receivers.Count - 1)], $"ChainedPuzzleToEndRound round={round}");
                if (puzzle == null)
                    continue;

                var solvedRound = round;
                puzzle.OnPuzzleSolved += new Action(() => OnEndRoundChainedPuzzleSolved(solvedRound));
                _endRoundChainedPuzzles[round] = puzzle;
            }
        }
    }
}
