/*
 * Lets one process wake another through a named auto-reset event tied to a device Guid and scoped
 * to the current user and session. The waiting side constructs an instance, which creates or opens
 * the event, and awaits WaitAsync; any other process in the same user session calls TrySignal with
 * the same Guid. Each Set releases a single wait and then resets the event.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Versioning;

namespace JalvaRa.Shared.Devices;

[SupportedOSPlatform("windows")]
internal sealed class PairedPrintWakeSignal : IDisposable
{
    private static readonly NamedWaitHandleOptions Options = new() { CurrentUserOnly = true, CurrentSessionOnly = true };

    private readonly EventWaitHandle signal;
    internal PairedPrintWakeSignal(Guid device)
    {
        signal = new EventWaitHandle(false, EventResetMode.AutoReset, Name(device), Options);
    }

    private static string Name(Guid device)
    {
        // An empty Guid is rejected so every device gets a distinct name; the "N" format writes
        // the Guid as 32 hex digits without dashes.
        if (device == Guid.Empty) throw new ArgumentException("Device required.", nameof(device));
        return "JalvaRa.PrintAgent.Wake." + device.ToString("N");
    }

    [SupportedOSPlatform("windows")]
    internal static bool TrySignal(Guid device)
    {
        try
        {
            // Returns false rather than creating the event when no waiter has one open, so
            // signalling never leaves an event behind.
            if (!EventWaitHandle.TryOpenExisting(Name(device), Options, out var open)) return false;
            using (open) return open.Set();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or WaitHandleCannotBeOpenedException)
        {
            return false;
        }
    }

    internal Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            // WaitAny returns 0 for the device event, 1 for the cancellation token and WaitTimeout
            // when the timeout elapses, so only a real signal yields true.
            var index = WaitHandle.WaitAny([signal, ct.WaitHandle], timeout);
            ct.ThrowIfCancellationRequested();
            return index == 0;
        }, ct);
    }

    public void Dispose() => signal.Dispose();
}
