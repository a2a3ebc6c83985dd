/*
 * Decides how many more print-polling passes to run without waiting, and self-tests that schedule
 * together with the per-device wake signal. The schedule keeps one counter: Wake or a processed
 * job loads it from the binding count, each ContinueImmediately call spends one unit, and Backoff
 * empties it. The self-test checks signal delivery, timeout, coalescing and cancellation only on
 * Windows, then steps the schedule through fixed sequences, returns the check count and throws on
 * the first failure.
 */
using System.Diagnostics;
using JalvaRa.Shared.Devices;

namespace JalvaRa.PrintAgent;

internal sealed class PairedPrintWakeSchedule
{
    /// <summary>
    /// Passes left in the current burst; zero means wait for the next wake.
    /// </summary>
    private int remaining;

    internal void Wake(int bindings) => remaining = bindings;

    internal void Backoff() => remaining = 0;

    /// <summary>
    /// A processed job reloads the counter to bindings+1, so the caller gets bindings more true
    /// results; e.g. bindings 2 runs 3→2 true, 2→1 true, 1→0 false. After Wake(n) with no work,
    /// only n-1 calls return true.
    /// </summary>
    internal bool ContinueImmediately(bool processed, int bindings)
    {
        if (processed) remaining = bindings + 1;
        if (remaining <= 0) return false;
        remaining--;
        return remaining != 0;
    }
}

internal static class PairedPrintWakeSelfTest
{
    internal static async Task<int> RunAsync()
    {
        var checks = 0;
        var device = Guid.NewGuid();
        // Signal checks run only on Windows, so the count is 14 there and 6 elsewhere.
        if (OperatingSystem.IsWindows())
        {
            Require(!PairedPrintWakeSignal.TrySignal(device));
            checks++;
            using (var signal = new PairedPrintWakeSignal(device))
            {
                var elapsed = Stopwatch.StartNew();
                var wait = signal.WaitAsync(TimeSpan.FromSeconds(5), CancellationToken.None);
                Require(PairedPrintWakeSignal.TrySignal(device));
                checks++;
                Require(await wait && elapsed.Elapsed < TimeSpan.FromSeconds(2));
                checks++;
                Require(!await signal.WaitAsync(TimeSpan.FromMilliseconds(5), CancellationToken.None));
                checks++;
                Require(!PairedPrintWakeSignal.TrySignal(Guid.NewGuid()));
                checks++;
                // Two signals before any wait must coalesce into one wake, so the second wait
                // times out.
                Require(PairedPrintWakeSignal.TrySignal(device) && PairedPrintWakeSignal.TrySignal(device));
                checks++;
                var coalesced = await signal.WaitAsync(TimeSpan.FromMilliseconds(5), CancellationToken.None);
                if (coalesced) coalesced = !await signal.WaitAsync(TimeSpan.FromMilliseconds(5), CancellationToken.None);
                Require(coalesced);
                checks++;
                using var stop = new CancellationTokenSource();
                var cancelWait = signal.WaitAsync(TimeSpan.FromSeconds(5), stop.Token);
                stop.Cancel();
                var cancelled = false;
                try { await cancelWait; } catch (OperationCanceledException) { cancelled = true; }
                Require(cancelled);
                checks++;
            }
        }
        var schedule = new PairedPrintWakeSchedule();
        // A new schedule has no passes, so it never continues before a Wake.
        Require(!schedule.ContinueImmediately(false, 2));
        checks++;
        schedule.Wake(2);
        Require(schedule.ContinueImmediately(false, 2) && !schedule.ContinueImmediately(false, 2));
        checks++;
        schedule.Wake(1);
        Require(!schedule.ContinueImmediately(false, 1));
        checks++;
        Require(schedule.ContinueImmediately(true, 1) && !schedule.ContinueImmediately(false, 1));
        checks++;
        Require(schedule.ContinueImmediately(true, 2) && schedule.ContinueImmediately(false, 2)
            && !schedule.ContinueImmediately(false, 2));
        checks++;
        schedule.Wake(2);
        schedule.Backoff();
        Require(!schedule.ContinueImmediately(false, 2));
        checks++;
        return checks;
    }

    private static void Require(bool value)
    {
        if (!value) throw new InvalidOperationException("PAIRED_PRINT_WAKE_SELF_TEST_FAILED");
    }
}
