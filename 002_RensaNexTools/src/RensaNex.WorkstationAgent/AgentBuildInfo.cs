global using System;
global using System.Net;
global using System.Net.Http.Json;
global using System.Net.Sockets;
global using System.Text;
global using System.Text.Json;
global using System.Text.Json.Serialization;
global using System.Text.RegularExpressions;

namespace JalvaRa.Workstation.Agent;

internal static class AgentBuildInfo
{
    internal const string RuntimeMode = "mock-only";
    internal const string Revision = "ffm-chz-workstation-r1";

    private static Version ResolveVersion()
    {
        var compiled = typeof(AgentBuildInfo).Assembly.GetName().Version ??
            throw new InvalidOperationException("The workstation-agent assembly version is missing.");
        if (compiled.Major < 0 || compiled.Minor < 0 || compiled.Build < 0)
        {
            throw new InvalidOperationException(
                "The workstation-agent assembly version must contain major, minor and build parts.");
        }

        // Keep packaging metadata fixed at three numeric parts.
        return new Version(compiled.Major, compiled.Minor, compiled.Build);
    }

    internal static readonly Version Version = ResolveVersion();
    internal static readonly string VersionText = Version.ToString(3);
}
