/*
 * Carries a refusal code and HTTP status from the agent's services up to the host's error
 * translator, which copies these properties into the JSON error; the message is always the same
 * generic text.
 */
namespace JalvaRa.Workstation.Agent.Services;

internal sealed class AgentStateException(
    string code,
    int statusCode,
    bool retryable = false,
    bool productionEnabled = false,
    int upstreamRequestsSent = 0) : Exception("The workstation agent refused the operation.")
{
    internal string Code { get; } = code;

    internal int StatusCode { get; } = statusCode;

    internal bool Retryable { get; } = retryable;

    internal bool ProductionEnabled { get; } = productionEnabled;

    internal int UpstreamRequestsSent { get; } = upstreamRequestsSent;
}
