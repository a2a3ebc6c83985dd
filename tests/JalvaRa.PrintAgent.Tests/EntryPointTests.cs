/*
 * Checks the print agent's command-line entry point by running the built agent as a separate
 * process and comparing its exit code and trimmed output. In a fresh data folder the paired worker
 * stops with a settings rejection. Once a binding is saved there, it stops on the platform check
 * instead, as the configure command does. All three cases expect exit code 3.
 */
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;

namespace JalvaRa.PrintAgent.Tests;

public sealed class EntryPointTests
{
    [Fact]
    public void PairedWorkerWithoutSettingsIsRejected() =>
        Assert.Equal((3, "PAIRED_PRINT_SETTINGS_REJECTED"), Agent.Run(["--paired-worker"], Agent.Temp(), Agent.Temp()));

    [Fact]
    public void PairedWorkerWithValidSettingsRequiresWindows()
    {
        var home = Agent.Temp();
        // The file is saved under the same folder that is then passed as the agent's data folder,
        // so this run gets past the settings rejection seen in the first test.
        PairedPrintSettingsWriter.Save(Path.Combine(home, "JalvaRa", "PrintAgent", "paired-settings.json"),
            new PairedPrintBinding(Guid.NewGuid(), Guid.NewGuid(), Cups.Printer, Guid.NewGuid()));
        Assert.Equal((3, "PAIRED_PRINT_WINDOWS_REQUIRED"), Agent.Run(["--paired-worker"], home, home));
    }

    [Fact]
    public void ConfigurePairedRefusesOffWindows() =>
        Assert.Equal((3, "PAIRED_PRINT_WINDOWS_REQUIRED"), Agent.Run(["--configure-paired"], Agent.Temp()));
}

public sealed class SelfTests
{
    [Fact]
    public void SelfTestCommandPassesFromTheRepositoryRoot()
    {
        var (code, output) = Agent.Run(["--self-test"], Agent.Root);
        Assert.Equal(0, code);
        Assert.True(JsonDocument.Parse(output).RootElement.GetProperty("completed").GetBoolean());
    }

    [Fact]
    public async Task WakeSelfTestPasses() => Assert.True(await PairedPrintWakeSelfTest.RunAsync() > 0);

    [Fact]
    public async Task StartupSelfTestPasses() => Assert.True(await PairedPrintStartupSelfTest.Run(Agent.Temp()) > 0);

    [Fact]
    public async Task DocumentSelfTestPasses() => Assert.True(await PairedDocumentSelfTest.RunAsync(
        Agent.Temp(), new EphemeralDataProtectionProvider().CreateProtector("self-test")) > 0);
}
