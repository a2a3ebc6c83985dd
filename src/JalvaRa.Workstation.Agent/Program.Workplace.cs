/*
 * Maps four POST routes that report and confirm this workstation's print setup for the browser
 * page. Each route first reads the paired identity through PairedWorkplace, which turns an
 * unpaired agent into a 409 and a foreign organization into a 403. Status skips the organization
 * check when none is sent, and wake-print always skips it. Confirm reports true only when a print
 * anchor exists and the worker task reads as current.
 */
using JalvaRa.Shared.Devices;
using JalvaRa.Workstation.Agent.Services;

namespace JalvaRa.Workstation.Agent;

internal static partial class Program
{
    static partial void MapWorkplace(WebApplication app)
    {
        // With an empty organization any paired identity passes; the token is disposed when the
        // handler returns.
        app.MapPost("/v1/workplace/status", async (PrintQueueWakeup.Request request, DevicePairingClient pairing,
            TrueApiSessionVault vault, ChzVerificationWorkerTelemetry telemetry, CancellationToken ct) =>
        {
            // The page learns its organization from this answer, so status alone may be asked without one.
            using var token = PairedWorkplace(pairing, request.OrganizationId, request.OrganizationId == Guid.Empty);
            var view = await pairing.StateAsync(ct);
            var binding = vault.GetStatusBinding();
            var worker = telemetry.GetSnapshot();
            return new
            {
                state = view.State,
                organizationId = token.OrganizationId,
                deviceId = token.DeviceId,
                capabilities = view.Capabilities,
                chz = new PairedChzStatus(binding.LegalEntityId, vault.GetSnapshot().Present,
                    binding.AuthorizationValidUntilUtc, worker.Phase, worker.CircuitOpen, worker.LastSafeCode),
                workerCurrent = LocalWorkplaceStatus.ReadWorkerCurrent(LocalWorkplaceStatus.WorkerTaskName),
                anchor = LocalWorkplaceStatus.ReadPrintAnchor(LocalWorkplaceStatus.PrintSettingsPath),
            };
        });
        app.MapPost("/v1/workplace/binding", (PrintQueueWakeup.Request request, DevicePairingClient pairing) =>
        {
            using (PairedWorkplace(pairing, request.OrganizationId))
            {
                return new { anchor = LocalWorkplaceStatus.ReadPrintAnchor(LocalWorkplaceStatus.PrintSettingsPath) };
            }
        });
        app.MapPost("/v1/workplace/confirm", (PrintQueueWakeup.Request request, DevicePairingClient pairing) =>
        {
            using (PairedWorkplace(pairing, request.OrganizationId))
            {
                // confirmed is true only when there is an anchor and the worker reading is exactly
                // true; any other reading gives false.
                var anchor = LocalWorkplaceStatus.ReadPrintAnchor(LocalWorkplaceStatus.PrintSettingsPath);
                return new
                {
                    anchor,
                    confirmed = anchor is not null
                        && LocalWorkplaceStatus.ReadWorkerCurrent(LocalWorkplaceStatus.WorkerTaskName) == true,
                };
            }
        });
        app.MapPost("/v1/workplace/wake-print", (PrintQueueWakeup.Request request, DevicePairingClient pairing) =>
        {
            // The identity is read only to refuse an unpaired agent and is disposed at once; the
            // organization goes on to Signal.
            PairedWorkplace(pairing, request.OrganizationId, true).Dispose();
            return PrintQueueWakeup.Signal(pairing, request.OrganizationId);
        });
    }

    // The paired identity, refusing an unpaired agent as the device-pairing routes do
    // and another organization as PrintQueueWakeup.Signal does.
    private static PairedDeviceToken PairedWorkplace(DevicePairingClient pairing, Guid organization, bool anyOrganization = false)
    {
        PairedDeviceToken token;
        // An identity read failure keeps its code but becomes a 409 agent state error.
        try
        {
            token = pairing.ReadTransportIdentity();
        }
        catch (PolicyBootstrapException error)
        {
            throw new AgentStateException(error.Code, 409);
        }

        // For example, a request for organization A with a token for B fails here; the token is
        // disposed first because the caller never receives it.
        if (!anyOrganization && token.OrganizationId != organization)
        {
            token.Dispose();
            throw new AgentStateException("WORKPLACE_ORGANIZATION_MISMATCH", 403, false, false);
        }

        // The caller owns the returned token and must dispose it.
        return token;
    }
}
