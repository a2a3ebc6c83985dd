/*
 * Positional request record carrying a schema, session and tenant identifiers, plus Limit and Page
 * values.
 */
namespace JalvaRa.Workstation.Agent.Contracts;

internal sealed record ChzModsListProbeRequest(
    string Schema,
    Guid SessionId,
    Guid TenantId,
    int Limit,
    int Page);
