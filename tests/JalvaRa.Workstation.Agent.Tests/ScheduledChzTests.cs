/*
 * Pairs an agent, publishes a CHZ schedule window that is already open, and expects the agent to
 * refuse it with CHZ_SCHEDULE_WINDOWS_REQUIRED in its output while holding no True API token.
 */
namespace JalvaRa.Workstation.Agent.Tests;

public sealed class ScheduledChzTests
{
    [Fact]
    public async Task APlannedShiftOnLinuxIsRefusedAndLeavesTheVaultEmpty()
    {
        await using var agent = await AgentProcess.StartAsync();
        var organizationId = await StandIn.PairAsync(agent);
        await StandIn.AdminAsync("chz/schedule", new
        {
            organizationId,
            legalEntityId = organizationId,
            revision = 1,
            certificateSha256 = new string('a', 64),
            startUtc = DateTimeOffset.UtcNow.AddMinutes(-5),
            endUtc = DateTimeOffset.UtcNow.AddHours(8),
        });

        // Watches the agent's output for up to 60 rounds of 500 ms, about 30 seconds.
        for (var attempt = 0; attempt < 60 && !agent.Output.Contains("CHZ_SCHEDULE_WINDOWS_REQUIRED"); attempt++)
        {
            await Task.Delay(500);
        }

        Assert.Contains("CHZ_SCHEDULE_WINDOWS_REQUIRED", agent.Output);
        Assert.False((bool)(await agent.GetAsync("/v1/health"))["trueApiTokenPresent"]!);
    }
}
