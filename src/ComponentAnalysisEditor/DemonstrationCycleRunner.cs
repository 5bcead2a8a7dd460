using System;
using System.Threading;
using System.Threading.Tasks;

namespace ComponentAnalysisEditor
{
    internal static class DemonstrationCycleRunner
    {
        // Runs cycle 1..n (Once = 1, FixedCycles = repeatCount, UntilStopped = until the token is cancelled),
        // waiting while paused before each cycle and for the cycle delay between cycles.
        internal static async Task RunAsync(DemonstrationRepeatMode mode, int repeatCount, int cycleDelayMilliseconds,
            Func<int, CancellationToken, Task> cycle, Func<CancellationToken, Task> waitIfPaused,
            Func<int, CancellationToken, Task> delay, CancellationToken token)
        {
            int cycles = mode == DemonstrationRepeatMode.Once ? 1 : mode == DemonstrationRepeatMode.FixedCycles ? repeatCount : int.MaxValue;
            for (int i = 1; i <= cycles; i++)
            {
                token.ThrowIfCancellationRequested();
                await waitIfPaused(token);
                await cycle(i, token);
                if (i < cycles) await delay(cycleDelayMilliseconds, token);
            }
        }
    }
}
