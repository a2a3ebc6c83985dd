/*
 * Tracks the CHZ verification worker's status in a form that can be read safely from several
 * threads. One lock guards the phase, the two latest codes, the timestamp, the circuit flag and
 * four request counters. Each Record method bumps its counter, moves the phase and stamps the time
 * from the injected TimeProvider. OpenCircuit pauses the worker, and TryResumeAfterAuthentication
 * lifts that pause only for session-unavailable codes. GetSnapshot copies everything in one locked
 * step. Caller-supplied phases and codes are checked against fixed character rules and replaced
 * with fallback values when they fail.
 */
using System.Linq;

namespace JalvaRa.Workstation.Agent.Services;

/// <summary>
/// Carries a code next to a fixed, generic message; the code is stored as given, without the
/// normalization the telemetry applies.
/// </summary>
internal sealed class ChzVerificationWorkerException : Exception
{
    internal ChzVerificationWorkerException(string code)
        : base("CHZ verification worker operation failed.")
    {
        Code = code;
    }

    internal string Code { get; }
}

/// <summary>
/// Immutable copy of every tracked field, taken under one lock so the values agree with each other.
/// </summary>
internal sealed record ChzVerificationWorkerSnapshot(
    bool Enabled,
    string Phase,
    bool CircuitOpen,
    string LastSafeCode,
    string LastTrueApiSafeCode,
    DateTimeOffset LastUpdatedAtUtc,
    int ClaimRequestsSent,
    int LeasesReceived,
    int TrueApiRequestsSent,
    int CompletionRequestsSent);

internal sealed class ChzVerificationWorkerTelemetry
{
    private readonly TimeProvider timeProvider;
    private readonly bool enabled;
    /// <summary>
    /// Guards every mutable field below; each reader and writer takes it, so updates never
    /// interleave.
    /// </summary>
    private readonly object sync = new();
    private string phase;
    private string lastSafeCode;
    private string lastTrueApiSafeCode;
    private DateTimeOffset lastUpdatedAtUtc;
    private bool circuitOpen;
    private int claimRequestsSent;
    private int leasesReceived;
    private int trueApiRequestsSent;
    private int completionRequestsSent;

    internal ChzVerificationWorkerTelemetry(bool enabled, TimeProvider timeProvider)
    {
        this.enabled = enabled;
        this.timeProvider = timeProvider;
        // A disabled instance starts in "disabled", and TryResumeAfterAuthentication always
        // refuses to resume it.
        phase = enabled ? "starting" : "disabled";
        lastSafeCode = enabled ? "CHZ_WORKER_STARTING" : "CHZ_WORKER_DISABLED";
        lastTrueApiSafeCode = "TRUE_API_NOT_ATTEMPTED";
        lastUpdatedAtUtc = timeProvider.GetUtcNow();
    }

    /// <summary>
    /// Builds fresh instances on the system clock and returns true only if every expected
    /// transition holds; the queue worker's own retry self-test also has to pass.
    /// </summary>
    internal static bool RunFixedSelfTest()
    {
        var telemetry = new ChzVerificationWorkerTelemetry(true, TimeProvider.System);
        telemetry.RecordClaimRequest();
        telemetry.RecordLeaseReceived();
        telemetry.RecordTrueApiRequest();
        telemetry.RecordTrueApiResult("CHZ_CRYPTO_TAIL_VERIFIED");
        telemetry.RecordCompletionRequest();
        telemetry.SetStatus("completed", "CHZ_SELF_TEST_COMPLETE");
        var snapshot = telemetry.GetSnapshot();

        var pausedTelemetry = new ChzVerificationWorkerTelemetry(true, TimeProvider.System);
        pausedTelemetry.OpenCircuit("TRUE_API_SESSION_NOT_AVAILABLE");
        var resumed = pausedTelemetry.TryResumeAfterAuthentication();
        var resumedSnapshot = pausedTelemetry.GetSnapshot();

        var selfHealingTelemetry = new ChzVerificationWorkerTelemetry(true, TimeProvider.System);
        selfHealingTelemetry.RecordTransientFailure("CHZ_AGENT_SERVER_HTTP_502");
        var selfHealingSnapshot = selfHealingTelemetry.GetSnapshot();

        var chzRetryTelemetry = new ChzVerificationWorkerTelemetry(true, TimeProvider.System);
        chzRetryTelemetry.RecordChzRetry("CHZ_NETWORK_UNAVAILABLE");
        var chzRetrySnapshot = chzRetryTelemetry.GetSnapshot();

        // The CHZ retry path must leave the circuit closed and keep the caller's code as the last
        // safe code.
        if (chzRetrySnapshot.CircuitOpen
            || chzRetryTelemetry.IsCircuitOpen
            || chzRetrySnapshot.Phase != "retrying_chz"
            || chzRetrySnapshot.LastSafeCode != "CHZ_NETWORK_UNAVAILABLE"
            || !ChzVerificationQueueWorker.RunChzRetrySelfTest())
        {
            return false;
        }

        // Reuses the instance that was already resumed: reopening it with a code that is not
        // session-related must not be resumable, and the circuit must stay open.
        pausedTelemetry.OpenCircuit("CHZ_COMPLETION_CONTRACT_MISMATCH");
        var contractMismatchStaysPaused = !pausedTelemetry.TryResumeAfterAuthentication()
            && pausedTelemetry.GetSnapshot().CircuitOpen;

        return snapshot.Enabled
            && !snapshot.CircuitOpen
            && snapshot.Phase == "completed"
            && snapshot.LastSafeCode == "CHZ_SELF_TEST_COMPLETE"
            && snapshot.LastTrueApiSafeCode == "CHZ_CRYPTO_TAIL_VERIFIED"
            && snapshot.ClaimRequestsSent == 1
            && snapshot.LeasesReceived == 1
            && snapshot.TrueApiRequestsSent == 1
            && snapshot.CompletionRequestsSent == 1
            && resumed
            && !resumedSnapshot.CircuitOpen
            && resumedSnapshot.Phase == "waiting_session"
            && resumedSnapshot.LastSafeCode == "PRODUCTION_SESSION_RESTORED"
            && !selfHealingSnapshot.CircuitOpen
            && selfHealingSnapshot.Phase == "retrying_server"
            && selfHealingSnapshot.LastSafeCode == "CHZ_AGENT_SERVER_HTTP_502"
            && contractMismatchStaysPaused;
    }

    internal bool IsCircuitOpen
    {
        get
        {
            lock (sync)
            {
                return circuitOpen;
            }
        }
    }

    /// <summary>
    /// Changes only the phase, the last code and the time; the circuit flag and the counters are
    /// left alone.
    /// </summary>
    internal void SetStatus(string nextPhase, string safeCode)
    {
        lock (sync)
        {
            phase = NormalizePhase(nextPhase);
            lastSafeCode = NormalizeSafeCode(safeCode);
            lastUpdatedAtUtc = timeProvider.GetUtcNow();
        }
    }

    internal void RecordClaimRequest()
    {
        lock (sync)
        {
            claimRequestsSent += 1;
            phase = "claiming";
            lastSafeCode = "CHZ_CLAIM_REQUEST_SENT";
            lastUpdatedAtUtc = timeProvider.GetUtcNow();
        }
    }

    internal void RecordLeaseReceived()
    {
        lock (sync)
        {
            leasesReceived += 1;
            phase = "lease_received";
            lastSafeCode = "CHZ_LEASE_RECEIVED";
            lastUpdatedAtUtc = timeProvider.GetUtcNow();
        }
    }

    internal void RecordTrueApiRequest()
    {
        lock (sync)
        {
            trueApiRequestsSent += 1;
            phase = "true_api_request";
            lastSafeCode = "TRUE_API_REQUEST_SENT";
            // Marks the result as pending until RecordTrueApiResult replaces it; the general last
            // code moves on separately.
            lastTrueApiSafeCode = "TRUE_API_RESULT_PENDING";
            lastUpdatedAtUtc = timeProvider.GetUtcNow();
        }
    }

    internal void RecordTrueApiResult(string safeCode)
    {
        lock (sync)
        {
            // Leaves the phase and the general last code unchanged, so the phase stays
            // "true_api_request" until another call moves it.
            lastTrueApiSafeCode = NormalizeSafeCode(safeCode);
            lastUpdatedAtUtc = timeProvider.GetUtcNow();
        }
    }

    internal void RecordCompletionRequest()
    {
        lock (sync)
        {
            completionRequestsSent += 1;
            phase = "completing";
            lastSafeCode = "CHZ_COMPLETION_REQUEST_SENT";
            lastUpdatedAtUtc = timeProvider.GetUtcNow();
        }
    }

    /// <summary>
    /// Phase defaults to "paused"; a custom phase still goes through NormalizePhase.
    /// </summary>
    internal void OpenCircuit(string safeCode, string nextPhase = "paused")
    {
        lock (sync)
        {
            circuitOpen = true;
            phase = NormalizePhase(nextPhase);
            lastSafeCode = NormalizeSafeCode(safeCode);
            lastUpdatedAtUtc = timeProvider.GetUtcNow();
        }
    }

    /// <summary>
    /// Closes the circuit whatever its state, so a transient failure also clears an earlier pause.
    /// </summary>
    internal void RecordTransientFailure(string safeCode)
    {
        lock (sync)
        {
            circuitOpen = false;
            phase = "retrying_server";
            lastSafeCode = NormalizeSafeCode(safeCode);
            lastUpdatedAtUtc = timeProvider.GetUtcNow();
        }
    }

    /// <summary>
    /// Works like RecordTransientFailure but marks the phase as a CHZ retry rather than a server
    /// retry.
    /// </summary>
    internal void RecordChzRetry(string safeCode)
    {
        lock (sync)
        {
            circuitOpen = false;
            phase = "retrying_chz";
            lastSafeCode = NormalizeSafeCode(safeCode);
            lastUpdatedAtUtc = timeProvider.GetUtcNow();
        }
    }

    /// <summary>
    /// Resumes only when the instance is enabled, the circuit is open and the last code is one of
    /// the two session-unavailable codes. Any later SetStatus or Record call that overwrites
    /// lastSafeCode while paused makes resume return false. For example, a circuit opened with
    /// "CHZ_COMPLETION_CONTRACT_MISMATCH" stays open.
    /// </summary>
    internal bool TryResumeAfterAuthentication()
    {
        lock (sync)
        {
            if (!enabled || !circuitOpen || lastSafeCode is not
                ("TRUE_API_SESSION_NOT_AVAILABLE" or "PRODUCTION_SESSION_NOT_AVAILABLE"))
            {
                return false;
            }

            circuitOpen = false;
            phase = "waiting_session";
            lastSafeCode = "PRODUCTION_SESSION_RESTORED";
            lastUpdatedAtUtc = timeProvider.GetUtcNow();
            return true;
        }
    }

    internal ChzVerificationWorkerSnapshot GetSnapshot()
    {
        lock (sync)
        {
            // Strings and values are captured together, so a caller never sees a phase from one
            // update and counters from another.
            return new ChzVerificationWorkerSnapshot(
                enabled,
                phase,
                circuitOpen,
                lastSafeCode,
                lastTrueApiSafeCode,
                lastUpdatedAtUtc,
                claimRequestsSent,
                leasesReceived,
                trueApiRequestsSent,
                completionRequestsSent);
        }
    }

    /// <summary>
    /// Null fails the pattern. The value needs 2 to 64 characters from a-z, 0-9 or '_', so "paused"
    /// passes while "Paused" or "p" becomes "invalid".
    /// </summary>
    private static string NormalizePhase(string value)
    {
        return value is { Length: >= 2 and <= 64 }
            && value.All(static character =>
                character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_')
            ? value
            : "invalid";
    }

    /// <summary>
    /// Same idea for codes: 3 to 128 characters of A-Z, 0-9 or '_'. "ok" or "CHZ-502" becomes the
    /// fallback code, which itself meets the rule.
    /// </summary>
    private static string NormalizeSafeCode(string value)
    {
        return value is { Length: >= 3 and <= 128 }
            && value.All(static character =>
                character is >= 'A' and <= 'Z' or >= '0' and <= '9' or '_')
            ? value
            : "CHZ_WORKER_SAFE_CODE_INVALID";
    }
}
