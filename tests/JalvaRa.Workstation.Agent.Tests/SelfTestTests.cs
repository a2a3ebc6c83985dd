/*
 * Runs each check named in AgentSelfTest.Checks as its own theory case from the repository root
 * and expects it to pass.
 */
namespace JalvaRa.Workstation.Agent.Tests;

public sealed class SelfTestTests
{
    public static TheoryData<string> Names => new(AgentSelfTest.Checks.Keys);

    [Theory]
    [MemberData(nameof(Names))]
    public async Task SelfTestPasses(string name)
    {
        Directory.SetCurrentDirectory(AgentProcess.RepositoryRoot);
        Assert.True(await AgentSelfTest.RunOneAsync(name));
    }
}
