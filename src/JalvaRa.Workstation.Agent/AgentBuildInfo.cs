/*
 * Exposes a fixed runtime mode and revision string, plus the assembly version cut to
 * major.minor.build, resolved once when the type is initialised.
 */
namespace JalvaRa.Workstation.Agent;

internal static class AgentBuildInfo
{
    internal const string RuntimeMode = "mock-only";
    internal const string Revision = "ffm-chz-workstation-r1";

    private static Version ResolveVersion()
    {
        var assemblyVersion = typeof(AgentBuildInfo).Assembly.GetName().Version
            ?? throw new InvalidOperationException("The workstation-agent assembly version is missing.");

        // Version reports -1 for a missing part, so a two-part version such as 1.4 fails here;
        // because this runs in a static initializer, the failure surfaces as a
        // TypeInitializationException on first use.
        if (assemblyVersion.Major < 0 || assemblyVersion.Minor < 0 || assemblyVersion.Build < 0)
        {
            throw new InvalidOperationException("The workstation-agent assembly version must contain major, minor and build parts.");
        }

        return new Version(assemblyVersion.Major, assemblyVersion.Minor, assemblyVersion.Build);
    }

    internal static readonly Version Version = ResolveVersion();
    internal static readonly string VersionText = Version.ToString(3);
}
