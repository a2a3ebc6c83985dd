/*
 * Forwards a print-queue wake-up for the paired device after checking that the requested
 * organisation matches the transport identity's organisation, failing with
 * WORKPLACE_ORGANIZATION_MISMATCH and 403 otherwise. Signals are spaced at least 250 milliseconds
 * apart across the process.
 */
using JalvaRa.Shared.Devices;

namespace JalvaRa.Workstation.Agent.Services;

internal static class PrintQueueWakeup
{
    private static long nextAllowed;

    internal static object Signal(
        DevicePairingClient client,
        Guid organization)
    {
        using var token = client.ReadTransportIdentity();
        if (organization == Guid.Empty || token.OrganizationId != organization)
        {
            throw new AgentStateException(
                "WORKPLACE_ORGANIZATION_MISMATCH", 403, false, false);
        }

        // Compare-and-swap throttle with a 250 ms gap: a call inside the gap, or one losing the
        // race, gets accepted false without signalling. signalled is false on both paths.
        var now = Environment.TickCount64;
        var after = Interlocked.Read(ref nextAllowed);
        if (now < after
            || Interlocked.CompareExchange(ref nextAllowed, now + 250, after) != after)
        {
            return new { accepted = false, signalled = false };
        }
        return new
        {
            accepted = OperatingSystem.IsWindows()
                && PairedPrintWakeSignal.TrySignal(token.DeviceId),
            signalled = false
        };
    }

    internal sealed record Request(Guid OrganizationId);
}
