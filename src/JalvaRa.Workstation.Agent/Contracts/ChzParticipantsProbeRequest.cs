/*
 * Positional request record carrying a schema, session and tenant identifiers, plus a read-only
 * list of Inns strings.
 */
namespace JalvaRa.Workstation.Agent.Contracts;

internal sealed record ChzParticipantsProbeRequest(
    string Schema,
    Guid SessionId,
    Guid TenantId,
    IReadOnlyList<string> Inns);
