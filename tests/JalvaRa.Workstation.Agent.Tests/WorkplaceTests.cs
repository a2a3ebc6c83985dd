/*
 * Tests the agent's workplace routes after device pairing. The status route reports the paired
 * identity, the CHZ session and worker state, and a print anchor read from the print agent's
 * settings file. Wake-print answers but is not accepted when no print worker listens. All four
 * routes refuse an unpaired agent first, and then refuse a paired one that asks about another
 * organization.
 */
using System.Net;
using System.Text.Json;

namespace JalvaRa.Workstation.Agent.Tests;

public sealed class WorkplaceTests
{
    [Fact]
    public async Task StatusShowsThePairedIdentityTheChzStatusAndThePrintAnchor()
    {
        await using var agent = await AgentProcess.StartAsync();
        var organizationId = await StandIn.PairAsync(agent);
        var (owner, account, warehouse) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // The print agent's settings file, as its PairedPrintSettingsWriter writes it.
        var folder = Path.Combine(agent.Home, "JalvaRa", "PrintAgent");
        Directory.CreateDirectory(folder);
        // The anchor fields map from this file: owner becomes deviceId, account becomes
        // previousDeviceId and warehouse becomes slotId.
        File.WriteAllText(Path.Combine(folder, "paired-settings.json"), JsonSerializer.Serialize(new
        {
            schema = "jalvara.paired-print-settings.v1", enabled = true, owner, account, printer = "Labels", warehouse,
        }));

        var status = await agent.PostAsync("/v1/workplace/status", "{}");

        Assert.Equal(HttpStatusCode.OK, status.Status);
        var body = status.Body!;
        Assert.Equal(("connected", organizationId, 3), ((string?)body["state"], (Guid)body["organizationId"]!, (int)body["capabilities"]!));
        // With no CHZ sign-in in this test, the session is inactive and the worker phase reads
        // disabled.
        Assert.Equal((false, "disabled"), ((bool)body["chz"]!["sessionActive"]!, (string?)body["chz"]!["workerPhase"]));
        Assert.Null(body["workerCurrent"]);
        Assert.Equal((owner, account, warehouse), ((Guid)body["anchor"]!["deviceId"]!,
            (Guid)body["anchor"]!["previousDeviceId"]!, (Guid)body["anchor"]!["slotId"]!));
    }

    [Fact]
    public async Task WakePrintSignalsThePairedOrganizationsWorker()
    {
        await using var agent = await AgentProcess.StartAsync();
        var organizationId = await StandIn.PairAsync(agent);

        var wake = await agent.PostAsync("/v1/workplace/wake-print", new { organizationId });

        // No print worker waits on this machine (its wake event is Windows-only), so nothing accepts the signal.
        Assert.Equal((HttpStatusCode.OK, false), (wake.Status, (bool)wake.Body!["accepted"]!));
    }

    [Fact]
    public async Task AnUnpairedAgentAndAForeignOrganizationAreRefused()
    {
        await using var agent = await AgentProcess.StartAsync();
        var routes = new[] { "status", "binding", "confirm", "wake-print" };
        foreach (var route in routes)
        {
            // Even with a random organization id, an unpaired agent gets 409 DEVICE_NOT_PAIRED, so
            // the pairing check comes before the organization check.
            var unpaired = await agent.PostAsync("/v1/workplace/" + route, new { organizationId = Guid.NewGuid() });
            Assert.Equal((HttpStatusCode.Conflict, "DEVICE_NOT_PAIRED"), (unpaired.Status, (string?)unpaired.Body!["code"]));
        }

        await StandIn.PairAsync(agent);
        foreach (var route in routes)
        {
            // A fresh Guid differs from the paired organization id, so each route answers 403
            // WORKPLACE_ORGANIZATION_MISMATCH.
            var refused = await agent.PostAsync("/v1/workplace/" + route, new { organizationId = Guid.NewGuid() });
            Assert.Equal((HttpStatusCode.Forbidden, "WORKPLACE_ORGANIZATION_MISMATCH"),
                (refused.Status, (string?)refused.Body!["code"]));
        }
    }
}
