namespace JalvaRa.Workstation.Agent.Services;

// Renews the signer authority of the live True API session before its five-minute freshness runs out:
// the server's signer admission again and, for a representative, the МЧД. An uncertain answer pauses work
// (retried after 30 seconds); a definite refusal ends the session. The token's own lifetime never grows.
internal sealed class SessionAuthorityRevalidator(
    TrueApiSessionVault vault,
    IAgentSignerAdmissionTransport signerAdmission,
    TrueApiMchdTransport mchd,
    TimeProvider clock) : IDisposable
{
    private static readonly TimeSpan Lead = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);
    private readonly SemaphoreSlim gate = new(1, 1);
    private DateTimeOffset retryAt = DateTimeOffset.MinValue;

    internal async Task RefreshIfDueAsync(CancellationToken cancellationToken = default)
    {
        var check = vault.GetAuthorityCheck();
        var checkedAt = clock.GetUtcNow();
        if (check is null || checkedAt < retryAt || checkedAt.Add(Lead) < check.AuthorityFreshUntilUtc ||
            !await gate.WaitAsync(0, cancellationToken))
            return;
        var proof = check.Proof;
        var renewed = false;
        try
        {
            var signer = await signerAdmission.VerifyAsync(
                proof.Binding, proof.Challenge, proof.Signature, cancellationToken, null, proof.RecheckTicket);
            if (signer.RequiresMchd != proof.RequiresMchd)
            {
                vault.ClearIfMatches(check.SessionId);
                return;
            }
            var validUntil = signer.ValidUntilUtc;
            if (signer.RequiresMchd)
            {
                var token = vault.CopyTokenForTrustedTransport(check.SessionId, proof.Binding.TenantId, proof.Binding.LegalEntityId);
                using var current = new TrueApiAuthenticationResult(
                    new SensitiveTrueApiToken(token, check.ExpiresAtUtc), false, true, "AUTH_SUCCEEDED");
                var observation = await mchd.CheckCurrentSignerAsync(current, proof.Binding.OrganisationInn, cancellationToken);
                if (observation.Status is TrueApiMchdStatus.Revoked or TrueApiMchdStatus.Expired
                    or TrueApiMchdStatus.Rejected or TrueApiMchdStatus.NotFound)
                {
                    vault.ClearIfMatches(check.SessionId);
                    return;
                }
                if (!observation.IsCurrentlyActive(clock.GetUtcNow()))
                    return;
                validUntil = validUntil < observation.RecheckAfterUtc ? validUntil : observation.RecheckAfterUtc;
            }
            renewed = vault.UpdateAuthority(check.SessionId, checkedAt, validUntil);
        }
        catch (TrueApiMchdException exception) when (exception.SafeCode == "TRUE_API_MCHD_AUTH_REQUIRED")
        {
            vault.ClearIfMatches(check.SessionId);
        }
        catch (Exception exception) when (exception is AgentStateException or TrueApiMchdException or TrueApiSessionVaultException)
        {
        }
        finally
        {
            if (!renewed)
            {
                vault.SuspendAuthority(check.SessionId);
                retryAt = clock.GetUtcNow().Add(RetryDelay);
            }
            gate.Release();
        }
    }

    public void Dispose() => gate.Dispose();
}
