/*
 * Declares a source-generated warning, logged when the agent's stored server address is migrated,
 * that reports the settings file's state.
 */
using Microsoft.Extensions.Logging;

namespace JalvaRa.Workstation.Agent;

internal static partial class AgentStartupLog
{
    [LoggerMessage(EventId = 7301, Level = LogLevel.Warning,
        Message = "AGENT_SERVER_ADDRESS_MIGRATED old-agent-host.example -> new-agent-host.example; settings file {State}.")]
    internal static partial void ServerAddressMigrated(ILogger logger, string state);
}
