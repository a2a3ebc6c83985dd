/*
 * Immutable record binding a policy epoch, tenant, legal entity, INN, certificate hash and
 * production flag.
 */
namespace JalvaRa.Workstation.Agent.Services;

internal sealed record AgentAuthenticationBinding(long PolicyEpoch,Guid TenantId,Guid LegalEntityId,string OrganisationInn,string CertificateSha256,bool ProductionEnabled);
