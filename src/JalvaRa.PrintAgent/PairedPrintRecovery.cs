/*
 * Classifies temporary HTTP failures and paces retries for paired printing. CheckStatus turns six
 * transient status codes into HttpRequestException, and AttemptAsync turns that exception into
 * false unless the caller cancelled.
 */
using System.Net;

namespace JalvaRa.PrintAgent;

internal static class PairedPrintRecovery
{
    internal static void CheckStatus(HttpStatusCode status)
    {
        if (status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or HttpStatusCode.InternalServerError
            or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout)
            throw new HttpRequestException("PAIRED_PRINT_SERVER_TEMPORARILY_UNAVAILABLE", null, status);
    }

    internal static async Task<bool> AttemptAsync(Func<Task> action, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        try { await action(); return true; }
        catch (HttpRequestException) when (!ct.IsCancellationRequested) { return false; }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { return false; }
    }

    /// <summary>
    /// Failures 1, 2, 3, 4 give 5, 10, 20 and 40 seconds; five or more cap at 60.
    /// </summary>
    internal static TimeSpan Delay(int failures) =>
        TimeSpan.FromSeconds(Math.Min(60, 5 * Math.Pow(2, Math.Clamp(failures - 1, 0, 4))));
}
