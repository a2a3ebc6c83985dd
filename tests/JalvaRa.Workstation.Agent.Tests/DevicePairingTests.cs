/*
 * Checks that device pairing is stored and shared. A paired agent is restarted on the same home
 * folder and must report connected with the paired capabilities, and the stored state must then
 * unprotect through ASP.NET Core Data Protection with the print agent's reader. A second test
 * checks that refusals arrive as error bodies with codes.
 */
using System.Net;
using JalvaRa.Shared.Devices;
using Microsoft.AspNetCore.DataProtection;

namespace JalvaRa.Workstation.Agent.Tests;

public sealed class DevicePairingTests
{
    [Fact]
    public async Task PairingConnectsSurvivesRestartAndIsReadableByThePrintAgent()
    {
        string home;
        Guid organizationId;
        await using (var agent = await AgentProcess.StartAsync())
        {
            home = agent.Home;
            Assert.Equal("idle", (string?)(await agent.PostAsync("/v1/device-pairing/state", "{}")).Body!["state"]);
            organizationId = await StandIn.PairAsync(agent);
        }

        // Reusing home is what makes this a restart, so the state must come from disk; 3 is the
        // capabilities value PairAsync requests by default.
        await using (var restarted = await AgentProcess.StartAsync(home: home))
        {
            var state = await restarted.PostAsync("/v1/device-pairing/state", "{}");
            Assert.Equal(("connected", 3), ((string?)state.Body!["state"], (int)state.Body["capabilities"]!));
        }

        // Set up as the print agent's PairedPrintIdentity sets it up.
        var root = Path.Combine(home, "JalvaRa", "WorkstationAgent", "DevicePairing");
        var provider = DataProtectionProvider.Create(new DirectoryInfo(Path.Combine(root, "keys")), options =>
        {
            options.SetApplicationName("JalvaRa.Workstation.DevicePairing");
            // The application name and the purpose string must match the agent's for the payload
            // to unprotect; with key generation off, only keys the agent already wrote under keys
            // can be used.
            options.DisableAutomaticKeyGeneration();
        });
        using var identity = ProtectedPairedDeviceReader.Read(
            Path.Combine(root, "state"), provider.CreateProtector("device-pairing-state-v1"));
        Assert.Equal(organizationId, identity.OrganizationId);
    }

    [Fact]
    public async Task RefusalsReachTheCallerAsErrorBodies()
    {
        await using var agent = await AgentProcess.StartAsync();
        var capabilities = await agent.PostAsync("/v1/device-pairing/start", new { capabilities = 7 });
        Assert.Equal((HttpStatusCode.BadRequest, "DEVICE_PAIRING_CAPABILITIES_INVALID"),
            (capabilities.Status, (string?)capabilities.Body!["code"]));
        // The refused start leaves the pairing idle rather than pending.
        Assert.Equal("idle", (string?)(await agent.PostAsync("/v1/device-pairing/state", "{}")).Body!["state"]);

        var configure = await agent.PostAsync("/v1/device-pairing/configure-print", "{}");
        Assert.Equal((HttpStatusCode.Conflict, "PRINT_CONFIGURATION_UNAVAILABLE"),
            (configure.Status, (string?)configure.Body!["code"]));
    }
}
