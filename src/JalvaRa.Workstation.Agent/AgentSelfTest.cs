/*
 * Runs a fixed set of named self-checks one after another, reducing each to pass or fail. It
 * prints one JSON object with the overall result and each check's outcome, and exits 0 only when
 * every check passed. A check that throws counts as failed and its exception goes to standard
 * error, so standard output carries only the JSON.
 */
using JalvaRa.Shared.Chz;
using JalvaRa.Workstation.Agent.Services;

namespace JalvaRa.Workstation.Agent;

// --self-test: runs the product's own self-tests and prints one JSON object.
internal static class AgentSelfTest
{
    /// <summary>
    /// Keys use ordinal comparison; synchronous checks are wrapped in Task.FromResult, and
    /// asynchronous ones pass when their count is above zero or, for device pairing, when the
    /// result is non-null.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, Func<Task<bool>>> Checks =
        new Dictionary<string, Func<Task<bool>>>(StringComparer.Ordinal)
        {
            ["signedPolicyContract"] = () => Task.FromResult(SignedWorkstationPolicyContract.RunFixedSelfTest()),
            ["trustedSingleTenantSelection"] = () => Task.FromResult(AgentStateMachine.RunTrustedSingleTenantSelectionSelfTest()),
            ["multipleOrganizations"] = () => Task.FromResult(AgentStateMachine.RunMultipleOrganizationsSelfTest()),
            ["chzCompletionCodeContract"] = () => Task.FromResult(ChzCompletionCodeContract.RunFixedSelfTest()),
            ["trueApiRamVault"] = () => Task.FromResult(TrueApiRamVaultSelfTest.Run()),
            ["chzVerificationLeaseContract"] = () => Task.FromResult(ChzVerificationLeaseContractSelfTest.Run()),
            ["chzVerificationLeaseContractOzon"] = () => Task.FromResult(ChzVerificationLeaseContractSelfTest.RunOzon()),
            ["trueApiVerificationTransport"] = () => Task.FromResult(TrueApiVerificationTransport.RunFixedSelfTest()),
            ["chzVerificationWorkerTelemetry"] = () => Task.FromResult(ChzVerificationWorkerTelemetry.RunFixedSelfTest()),
            ["chzWorkerStartupWaitState"] = () => Task.FromResult(ChzVerificationQueueWorker.RunStartupWaitStateSelfTest()),
            ["chzWorkerTimingSafety"] = () => Task.FromResult(ChzVerificationQueueWorker.RunTimingSafetySelfTest()),
            ["chzWorkerServerFailureClassification"] = () => Task.FromResult(ChzVerificationQueueWorker.RunServerFailureClassificationSelfTest()),
            ["chzWorkerCompletionContract"] = () => Task.FromResult(ChzVerificationQueueWorker.RunCompletionContractSelfTest()),
            ["devicePairingClient"] = async () => await DevicePairingClientSelfTest.RunAsync() is not null,
            ["trueApiDocumentSubmissionTransport"] = async () => await TrueApiDocumentSubmissionTransportSelfTest.RunAsync() > 0,
            ["chzWorkerRetry"] = () => Task.FromResult(ChzVerificationQueueWorker.RunChzRetrySelfTest()),
            ["agentSignerAdmission"] = async () => await AgentSignerAdmissionSelfTest.RunAsync() > 0,
            ["trueApiMchdTransport"] = async () => await TrueApiMchdTransportSelfTest.RunAsync() > 0,
            ["sessionAuthority"] = async () => await SessionAuthoritySelfTest.RunAsync() > 0,
            ["chzSandboxPilot"] = async () => await ChzSandboxPilotSelfTest.RunAsync() > 0,
            ["placeBridgeSecurity"] = async () => await Security.PlaceBridgeSecuritySelfTest.RunAsync() > 0,
        };

    internal static async Task<bool> RunOneAsync(string name)
    {
        try
        {
            // Invoking the delegate runs even synchronous checks inside this try, so their
            // exceptions are caught as well; an unknown name throws KeyNotFoundException and
            // yields false.
            return await Checks[name]();
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(name + ": " + error);
            return false;
        }
    }

    internal static async Task<int> RunAsync()
    {
        var results = new Dictionary<string, bool>(StringComparer.Ordinal);
        // Checks are awaited one at a time in the dictionary's enumeration order and never run
        // concurrently.
        foreach (var name in Checks.Keys)
        {
            results[name] = await RunOneAsync(name);
        }

        // True only if every stored result is true.
        var completed = results.Values.All(static passed => passed);
        // Output has the shape {"completed":…,"checks":{name:bool,…}}, using the anonymous type's
        // property names as written.
        Console.WriteLine(JsonSerializer.Serialize(new { completed, checks = results }));
        return completed ? 0 : 1;
    }
}
