/*
 * Holds the listening port and derives from it the exact Host and Origin strings the middleware
 * compares against, along with port and body-size limits.
 */
using System.Net;

namespace JalvaRa.Workstation.Agent.Security;

internal sealed record LoopbackSecurityOptions
{
    internal const int MinimumPort = 1024;
    internal const int MaximumPort = 65_535;
    internal const long MaximumRequestBodyBytes = 16 * 1_024;

    internal required int Port { get; init; }

    internal string ExpectedHost => $"{IPAddress.Loopback}:{Port}";

    internal string ExpectedOrigin => $"http://{IPAddress.Loopback}:{Port}";
}
