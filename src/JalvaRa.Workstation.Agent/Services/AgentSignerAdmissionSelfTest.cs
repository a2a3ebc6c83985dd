/*
 * Runs a self-contained check of the agent's signer admission, browser authentication, policy
 * refresh and scheduled-window flows against in-process fakes, and returns how many checks passed.
 * Every HTTP exchange goes through a Handler that runs a delegate instead of using the network,
 * and time comes from a Clock frozen at one instant, so expiry comparisons can use exact equality.
 * The fake Admission and Authentication transports count their calls, so the checks can assert how
 * many upstream steps ran. Any failed check throws immediately, and later checks are not run.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalvaRa.Shared.Devices;
using JalvaRa.Workstation.Agent.Contracts;

namespace JalvaRa.Workstation.Agent.Services;

/// <summary>
/// Has no shared state: each scenario builds its own transports, state machines and vaults, so no
/// session carries over from one scenario to the next.
/// </summary>
internal static class AgentSignerAdmissionSelfTest
{
    private const string SchemaVersion = "jalvara.agent-signer-admission.v1";
    private const string ChzSignerAdmissionPath = "/api/v1/devices/chz/signer-admission";
    private const string WorkstationAgentPolicySchema = "velrinix.workstation-agent.policy.apply.v2";
    private const string CertificateSelectSchema = "velrinix.workstation-agent.certificate.select.v1";
    private const string BrowserAuthenticationContextSchema = "velrinix.workstation-agent.chz.browser-auth.context-request.v1";
    private const string BeginBrowserAuthenticationSchema = "velrinix.workstation-agent.chz.browser-auth.begin.v1";
    private const string CompleteBrowserAuthenticationSchema = "velrinix.workstation-agent.chz.browser-auth.complete.v1";

    /// <summary>
    /// Returns the number of passed checks only when every check passes. The first failing check
    /// throws with its name appended, so a nonzero return means the whole run succeeded.
    /// </summary>
    internal static async Task<int> RunAsync()
    {
        var count = 0;
        // Assertion helper shared by every scenario. It increments count only after a passed
        // condition, so count equals the number of Ok calls reached.
        void Ok(bool condition, string name)
        {
            if (!condition) throw new InvalidOperationException("AGENT_SIGNER_SELF_TEST_FAILED: " + name);
            count++;
        }

        // One frozen clock is shared by the fakes, the transports and the state machines, so a
        // value such as GetUtcNow().AddHours(2) computed here equals the one computed inside the
        // code under test.
        var clock = new Clock();
        // A binding with a 64-character certificate fingerprint, which is the length of a
        // lowercase hex SHA-256. The fake responses echo its tenant, legal entity and fingerprint
        // back, so the transport's consistency checks see matching values.
        var binding = new AgentAuthenticationBinding(
            10,
            Guid.NewGuid(),
            Guid.NewGuid(),
            "6671000000",
            new string('a', 64),
            true);
        // Asserts the exact request contract (absolute URI, POST, the custom request header, the
        // challenge in the body). It echoes the request's requestId, because a response that does
        // not carry the same id would not match the request.
        var handler = new Handler(async request =>
        {
            var body = await request.Content!.ReadAsByteArrayAsync();
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            Ok(request.RequestUri!.AbsoluteUri == "https://primary.server.example/api/v1/chz-agent/signer-admission" &&
                request.Method == HttpMethod.Post && request.Headers.Contains("X-VELRINIX-Request") &&
                root.GetProperty("challenge").GetString() == "synthetic-challenge",
                "signer_proof_exact_fixed_contract");
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = JsonContent.Create(new
                {
                    SchemaVersion = SchemaVersion,
                    RequestId = root.GetProperty("requestId").GetGuid(),
                    TenantId = binding.TenantId,
                    LegalEntityId = binding.LegalEntityId,
                    CertificateSha256 = binding.CertificateSha256,
                    RequiresMchd = true,
                    ValidUntilUtc = clock.GetUtcNow().AddHours(2),
                    SignerRecheckTicket = "synthetic-ticket"
                })
            };
        });
        // Second argument supplies 48 bytes on each call. The paired case below passes
        // identity.PolicyKey in the same position.
        using var transport = new AgentSignerAdmissionTransport(
            handler,
            () => Encoding.ASCII.GetBytes(new string('t', 48)),
            clock);
        // Passes a login grant as the optional fifth argument, while the recheck ticket stays at
        // its default.
        var signer = await transport.VerifyAsync(
            binding,
            "synthetic-challenge",
            "synthetic-signature",
            CancellationToken.None,
            "synthetic-grant");
        // ValidUntilUtc must equal the handler's now plus 2 hours exactly, which shows the
        // transport copies the server's validity rather than computing its own.
        Ok(signer.RequiresMchd &&
            signer.ValidUntilUtc == clock.GetUtcNow().AddHours(2),
            "admission_bound_and_current");

        // The paired device path authenticates with the native device credential
        // and forwards the browser login grant.
        {
            // Disposed at the end of this block. The 32 random bytes make identity.Encode() unique
            // to this run, so the Authorization check below cannot match by accident.
            using var identity = new PairedDeviceToken(
                Guid.NewGuid(),
                binding.LegalEntityId,
                RandomNumberGenerator.GetBytes(32));
            var pairedHandler = new Handler(async request =>
            {
                // Compares only the path, because the paired backend's base address comes from the
                // transport. The bearer parameter must be the encoded device token.
                Ok(request.RequestUri!.AbsolutePath == ChzSignerAdmissionPath &&
                    request.Headers.Authorization?.Parameter == identity.Encode(),
                    "paired_admission_native_credential");
                var body = await request.Content!.ReadAsByteArrayAsync();
                using var document = JsonDocument.Parse(body);
                // Confirms the grant is forwarded and that signerRecheckTicket is serialized as an
                // explicit JSON null rather than left out.
                Ok(document.RootElement.GetProperty("workstationLoginGrant").GetString() == "synthetic-grant" &&
                    document.RootElement.GetProperty("signerRecheckTicket").ValueKind == JsonValueKind.Null,
                    "paired_admission_sends_browser_login_grant");
                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = JsonContent.Create(new
                    {
                        SchemaVersion = SchemaVersion,
                        RequestId = document.RootElement.GetProperty("requestId").GetGuid(),
                        TenantId = binding.TenantId,
                        LegalEntityId = binding.LegalEntityId,
                        CertificateSha256 = binding.CertificateSha256,
                        RequiresMchd = true,
                        ValidUntilUtc = clock.GetUtcNow().AddMinutes(10),
                        SignerRecheckTicket = "synthetic-ticket"
                    })
                };
            });
            // allowPairedBackend: true switches the transport to the device-credential path
            // checked by pairedHandler.
            using var paired = new AgentSignerAdmissionTransport(
                pairedHandler,
                identity.PolicyKey,
                clock,
                allowPairedBackend: true);
            var pairedSigner = await paired.VerifyAsync(
                binding,
                "synthetic-challenge",
                "synthetic-signature",
                CancellationToken.None,
                "synthetic-grant");
            // RecheckTicket must come from the response's SignerRecheckTicket field.
            Ok(pairedSigner.RequiresMchd &&
                pairedSigner.RecheckTicket == "synthetic-ticket",
                "paired_admission_keeps_mchd_and_recheck_ticket");
        }

        // A redirect, a refusal and an outage must each surface as AgentStateException. Rejects
        // lets any other exception type propagate, which aborts the run instead of counting a
        // pass.
        foreach (var status in new[] { HttpStatusCode.Found, HttpStatusCode.Forbidden, HttpStatusCode.ServiceUnavailable })
        {
            using var denied = new AgentSignerAdmissionTransport(
                new Handler(_ => Task.FromResult(new HttpResponseMessage(status))),
                () => Encoding.ASCII.GetBytes(new string('t', 48)),
                clock);
            Ok(await Rejects(() => denied.VerifyAsync(binding, "synthetic-challenge", "synthetic-signature", CancellationToken.None)),
                "admission_reject_" + status);
        }

        {
            // A 200 response with an empty JSON object must still be rejected, so success status
            // alone does not admit a signer.
            using var malformed = new AgentSignerAdmissionTransport(
                new Handler(_ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent("{}", Encoding.UTF8, "application/json")
                })),
                () => Encoding.ASCII.GetBytes(new string('t', 48)),
                clock);
            Ok(await Rejects(() => malformed.VerifyAsync(binding, "synthetic-challenge", "synthetic-signature", CancellationToken.None)),
                "admission_missing_fields_rejected");
        }

        // Browser authentication with synthetic True API material: only an
        // ACTIVE power of attorney replaces the existing session.
        foreach (var status in new[] { "ACTIVE", "REVOKED", "PROCESSING", "NOT_FOUND" })
        {
            // A fresh state machine, vault and set of fakes are built for each status, so one
            // status's session or attempt cannot affect the next.
            var state = new AgentStateMachine(clock, 1L, 540);
            // Epoch 10 policy allowing one tenant with only the binding's fingerprint.
            // preserveActiveSession is false because there is no session yet.
            state.ApplyTrustedPolicy(new TrustedApplyPolicyRequest(
                WorkstationAgentPolicySchema,
                "production",
                "synthetic-station",
                "0.9.0",
                10,
                540,
                clock.GetUtcNow(),
                clock.GetUtcNow().AddHours(9),
                [new AllowedTenantDto(
                    binding.TenantId,
                    binding.LegalEntityId,
                    binding.OrganisationInn,
                    [binding.CertificateSha256])]),
                "synthetic-station",
                preserveActiveSession: false);
            // A certificate must be selected before ReplaceProductionSession can install a session
            // for this binding.
            state.SelectCertificate(new SelectCertificateRequest(
                CertificateSelectSchema,
                binding.TenantId,
                binding.CertificateSha256,
                "rutoken",
                clock.GetUtcNow().AddDays(-1),
                clock.GetUtcNow().AddDays(1),
                true,
                true));
            using var vault = new TrueApiSessionVault(clock);
            // Installs the pre-existing session with a 1-hour token. Its SessionId is what each
            // later check compares against to prove the session was or was not replaced.
            var activeSession = state.ReplaceProductionSession(
                binding,
                vault,
                new SensitiveTrueApiToken(
                    Encoding.ASCII.GetBytes("bbbbbbbb-bbbb-4ccc-8ddd-eeeeeeeeeeee"),
                    clock.GetUtcNow().AddHours(1)),
                clock.GetUtcNow().AddHours(1),
                null,
                null);
            // With a live session, the context must still report production as enabled, so a new
            // authorization can be opened on top of it.
            Ok(state.GetBrowserAuthenticationContext(new BrowserAuthenticationContextRequest(
                    BrowserAuthenticationContextSchema,
                    null,
                    null)).ProductionEnabled,
                "active_session_can_open_authorization_" + status);
            // Re-selecting the same certificate, here called a renewal, must leave both the vault
            // and the state machine pointing at the old session.
            state.SelectCertificate(new SelectCertificateRequest(
                CertificateSelectSchema,
                binding.TenantId,
                binding.CertificateSha256,
                "rutoken",
                clock.GetUtcNow().AddDays(-1),
                clock.GetUtcNow().AddDays(1),
                true,
                true));
            Ok(vault.GetSnapshot().SessionId == activeSession.SessionId &&
                    state.GetProductionSessionBinding().SessionId == activeSession.SessionId,
                "selecting_renewal_keeps_previous_session_" + status);
            // Counting fakes: authentication.Calls shows whether the upstream login ran, and
            // admission.Calls shows how many signer admissions happened.
            var authentication = new Authentication(clock);
            var admission = new Admission(clock);
            // The power-of-attorney lookup returns one record for the binding's INN carrying the
            // loop's status. Only this status differs between iterations.
            using var mchd = TrueApiMchdTransport.CreateForSelfTest(
                new Handler(_ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = JsonContent.Create(new
                    {
                        Results = new[]
                        {
                            new
                            {
                                OrganisationInn = binding.OrganisationInn,
                                Status = status,
                                StartDate = "2026-09-01T00:00:00.000Z",
                                EndDate = "2026-10-01T00:00:00.000Z"
                            }
                        }
                    })
                })),
                new TrueApiMchdTransportOptions { Enabled = true },
                clock);
            // Wires the browser ceremony to this iteration's state, vault, fakes and the
            // power-of-attorney transport. Without the last argument, as in the scheduled case
            // below, no such lookup is configured.
            using var ceremony = new BrowserAuthenticationCeremony(
                clock,
                authentication,
                vault,
                state,
                new ChzVerificationWorkerTelemetry(false, clock),
                admission,
                mchd);
            // Begin returns the attempt id, capability and challenge text that the completion
            // request must echo.
            var challenge = await ceremony.BeginAsync(new BeginBrowserAuthenticationRequest(
                    BeginBrowserAuthenticationSchema,
                    binding.TenantId,
                    binding.LegalEntityId,
                    binding.CertificateSha256,
                    "synthetic-grant"),
                binding,
                CancellationToken.None);
            // The proof carries the lowercase hex SHA-256 of the challenge string, together with
            // the attempt id and capability issued by BeginAsync.
            var proof = new CompleteBrowserAuthenticationRequest(
                CompleteBrowserAuthenticationSchema,
                challenge.AuthenticationAttemptId,
                challenge.Capability,
                binding.TenantId,
                binding.LegalEntityId,
                binding.CertificateSha256,
                Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(challenge.Challenge))),
                "synthetic-signature",
                true,
                true);
            if (status == "ACTIVE")
            {
                // Expects three upstream requests and two admissions. The vault expiry must be now
                // plus 2 hours: the fake token lasts 9 hours and the fake admission 2 hours, so
                // the new session is capped by admission validity, not token lifetime.
                var completed = await ceremony.CompleteAsync(proof, binding, CancellationToken.None);
                Ok(completed.TrueApiAuthenticationCompleted &&
                        completed.UpstreamRequestsSent == 3 &&
                        admission.Calls == 2 &&
                        vault.GetSnapshot().Present &&
                        vault.GetSnapshot().SessionId != activeSession.SessionId &&
                        vault.GetSnapshot().ExpiresAtUtc == clock.GetUtcNow().AddHours(2),
                    "representative_session_only_after_all_checks");
                // Clearing by the old session id stands in for a late expiry of the replaced
                // session, and it must not remove the new one.
                vault.ClearIfMatches(activeSession.SessionId);
                Ok(vault.GetSnapshot().Present,
                    "late_expiry_cannot_clear_replacement_session");
            }
            else
            {
                // Any status other than ACTIVE must fail completion and keep the old session.
                // authentication.Calls equals 1, so the upstream login did run, and rejection
                // happens after it.
                Ok(await Rejects(() => ceremony.CompleteAsync(proof, binding, CancellationToken.None)) &&
                        vault.GetSnapshot().SessionId == activeSession.SessionId &&
                        authentication.Calls == 1,
                    "representative_" + status + "_never_replaces_previous_session");
            }
            // Re-submitting the same proof must fail in every case. Calls stays at 1, so a replay
            // never reaches upstream authentication a second time.
            Ok(await Rejects(() => ceremony.CompleteAsync(proof, binding, CancellationToken.None)) &&
                authentication.Calls == 1,
                "agent_auth_completion_no_replay_" + status);
        }

        // A policy refresh with a later epoch keeps the live session and exposes
        // newly allowed certificates; dropping the bound certificate is rejected
        // and the session is no longer retained.
        var refreshingAgent = new AgentStateMachine(clock, 1L, 540);
        // Same setup as the loop above, but built through the TrustedPolicy helper so later epochs
        // differ only in epoch and fingerprints.
        refreshingAgent.ApplyTrustedPolicy(
            TrustedPolicy(10, [binding.CertificateSha256]), "synthetic-station", preserveActiveSession: false);
        refreshingAgent.SelectCertificate(new SelectCertificateRequest(
            CertificateSelectSchema,
            binding.TenantId,
            binding.CertificateSha256,
            "rutoken",
            clock.GetUtcNow().AddDays(-1),
            clock.GetUtcNow().AddDays(1),
            true,
            true));
        using var refreshVault = new TrueApiSessionVault(clock);
        var refreshedSession = refreshingAgent.ReplaceProductionSession(
            binding,
            refreshVault,
            new SensitiveTrueApiToken(
                Encoding.ASCII.GetBytes("bbbbbbbb-bbbb-4ccc-8ddd-eeeeeeeeeeee"),
                clock.GetUtcNow().AddHours(1)),
            clock.GetUtcNow().AddHours(1),
            null,
            null);
        // Epoch 11 keeps the bound fingerprint and adds a second one. With preserveActiveSession
        // true, the live session must survive the refresh.
        refreshingAgent.ApplyTrustedPolicy(
            TrustedPolicy(
                11,
                [binding.CertificateSha256, new string('b', 64)]),
                "synthetic-station",
                preserveActiveSession: true);
        Ok(refreshingAgent.GetProductionSessionBinding().SessionId == refreshedSession.SessionId &&
            refreshVault.GetSnapshot().SessionId == refreshedSession.SessionId,
            "on_demand_policy_refresh_keeps_valid_active_session");
        var representativeChoices = refreshingAgent.GetBrowserAuthenticationContext(
            new BrowserAuthenticationContextRequest(
                BrowserAuthenticationContextSchema,
                null,
                null));
        // The newly added fingerprint must be offered right away, without waiting for the epoch 10
        // policy to expire.
        Ok(representativeChoices.AllowedCertificateSha256.Contains(new string('b', 64)),
            "new_representative_available_without_waiting_for_policy_expiry");

        var invalidNewPolicy = false;
        try
        {
            // Epoch 12 drops the bound fingerprint, so applying it while preserving the session
            // must throw AgentStateException.
            refreshingAgent.ApplyTrustedPolicy(
                TrustedPolicy(12, [new string('b', 64)]),
                "synthetic-station",
                preserveActiveSession: true);
        }
        catch (AgentStateException)
        {
            invalidNewPolicy = true;
        }
        // After the rejected policy, the old session must no longer be retained, so a refused
        // policy still revokes the previous signer.
        Ok(invalidNewPolicy && !refreshingAgent.ShouldRetainTrueApiSession(refreshedSession.SessionId),
            "policy_removal_stops_previous_signer");

        // A freshly started agent opens a scheduled window only through
        // signer-backed admission, and only once.
        using var restartedAgent = new AgentStateMachine(clock, 1L, 540);
        // No certificate is selected and no session is installed here, so the scheduled path has
        // to create the session entirely on its own.
        restartedAgent.ApplyTrustedPolicy(
            TrustedPolicy(10, [binding.CertificateSha256]), "synthetic-station", preserveActiveSession: false);
        using var restartedVault = new TrueApiSessionVault(clock);
        var scheduledAuthentication = new Authentication(clock);
        var scheduledAdmission = new Admission(clock);
        using var scheduledCeremony = new BrowserAuthenticationCeremony(
            clock,
            scheduledAuthentication,
            restartedVault,
            restartedAgent,
            new ChzVerificationWorkerTelemetry(false, clock),
            scheduledAdmission);
        var scheduledAt = clock.GetUtcNow();
        // Revision 9 and the 20-second instant match what the fake Admission accepts and returns
        // for scheduled calls. Any other revision makes VerifyScheduledAsync throw.
        var schedule = new ScheduledChzWindow(
            binding.LegalEntityId,
            9,
            binding.CertificateSha256,
            scheduledAt.AddMinutes(15),
            scheduledAt.AddMinutes(45),
            scheduledAt.AddSeconds(20));
        // Certificate validity of one day either side of now. The callback asserts it receives
        // exactly the fake authentication challenge and returns the signature the fake admission
        // requires.
        var scheduledSessionId = await scheduledCeremony.OpenScheduledAsync(
            schedule,
            scheduledAt.AddDays(-1),
            scheduledAt.AddDays(1),
            scheduledChallenge =>
            {
                Ok(scheduledChallenge == "synthetic-challenge", "scheduled_signs_exact_challenge");
                return "synthetic-signature";
            },
            CancellationToken.None);
        // The vault expiry must be the window end, 45 minutes from now, rather than the
        // admission's 2 hours or the token's 9 hours. Two scheduled admissions around one upstream
        // login are expected.
        Ok(scheduledSessionId is not null &&
            restartedVault.GetSnapshot().ExpiresAtUtc == schedule.EndUtc &&
            scheduledAdmission.ScheduledCalls == 2 &&
            scheduledAuthentication.Calls == 1,
            "scheduled_grant_before_and_after_upstream");
        // The signing callback throws, so this check can only pass if a second open for the same
        // window returns null before any signing.
        var duplicateSchedule = await scheduledCeremony.OpenScheduledAsync(
            schedule,
            scheduledAt.AddDays(-1),
            scheduledAt.AddDays(1),
            _ => throw new InvalidOperationException("Unexpected duplicate signing"),
            CancellationToken.None);
        Ok(duplicateSchedule is null, "scheduled_ceremony_does_not_replace_existing_token");

        // Local helper declared after its uses, which C# allows. It captures clock and binding and
        // varies only the epoch and the allowed fingerprints.
        TrustedApplyPolicyRequest TrustedPolicy(
            long epoch,
            string[] fingerprints) =>
            new(
                WorkstationAgentPolicySchema,
                "production",
                "synthetic-station",
                "0.9.0",
                epoch,
                540,
                clock.GetUtcNow(),
                clock.GetUtcNow().AddHours(9),
                [new AllowedTenantDto(
                    binding.TenantId,
                    binding.LegalEntityId,
                    binding.OrganisationInn,
                    fingerprints)]);

        return count;
    }

    /// <summary>
    /// Returns true only for AgentStateException. Completion returns false, and any other exception
    /// propagates out of RunAsync.
    /// </summary>
    private static async Task<bool> Rejects(Func<Task> action)
    {
        try
        {
            await action();
            return false;
        }
        catch (AgentStateException)
        {
            return true;
        }
    }

    /// <summary>
    /// Every call returns the same instant, so durations computed here and inside the code under
    /// test agree exactly.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() =>
            new(2026, 9, 7, 0, 0, 0, TimeSpan.Zero);
    }

    /// <summary>
    /// Routes every request to the delegate and sets RequestMessage on the result, as a real
    /// handler would, for callers that read it.
    /// </summary>
    private sealed class Handler(
        Func<HttpRequestMessage, Task<HttpResponseMessage>> response) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            var result = await response(request);
            result.RequestMessage = request;
            return result;
        }
    }

    /// <summary>
    /// Fake admission. The browser path always admits with the mchd requirement and 2-hour
    /// validity. The scheduled path rejects with a 409 AgentStateException unless revision,
    /// signature and challenge match the fixed values, and counts only accepted calls.
    /// </summary>
    private sealed class Admission(Clock clock) : IAgentSignerAdmissionTransport
    {
        internal int Calls { get; private set; }
        internal int ScheduledCalls { get; private set; }
        public Task<FreshAgentSigner> VerifyAsync(
            AgentAuthenticationBinding binding,
            string challenge,
            string signature,
            CancellationToken cancellationToken,
            string? workstationLoginGrant = null,
            string? signerRecheckTicket = null)
        {
            Calls++;
            return Task.FromResult(new FreshAgentSigner(true, clock.GetUtcNow().AddHours(2)));
        }

        public Task<FreshAgentSigner> VerifyScheduledAsync(
            AgentAuthenticationBinding binding,
            string challenge,
            string signature,
            long revision,
            CancellationToken cancellationToken)
        {
            if (revision != 9 ||
                signature != "synthetic-signature" ||
                challenge != "synthetic-challenge")
            {
                throw new AgentStateException(
                    "CHZ_SCHEDULE_ACCESS_DENIED", 409, false, false);
            }
            ScheduledCalls++;
            return Task.FromResult(new FreshAgentSigner(
                false,
                clock.GetUtcNow().AddHours(2),
                clock.GetUtcNow().AddSeconds(20)));
        }
    }

    /// <summary>
    /// Fake upstream login. Every challenge text equals the one the handlers and scheduled callback
    /// expect, and each completion returns a 9-hour token, longer than any admission or window used
    /// here.
    /// </summary>
    private sealed class Authentication(Clock clock) : ITrueApiAuthenticationTransport
    {
        public bool Enabled => true;
        internal int Calls { get; private set; }

        public Task<TrueApiChallenge> GetChallengeAsync(CancellationToken cancellationToken) =>
            Task.FromResult(new TrueApiChallenge(Guid.NewGuid(), "synthetic-challenge"));

        public Task<TrueApiAuthenticationResult> CompleteAsync(
            TrueApiChallenge challenge,
            string attachedSignatureBase64,
            string organisationInn,
            CancellationToken cancellationToken)
        {
            Calls++;
            return Task.FromResult(new TrueApiAuthenticationResult(
                new SensitiveTrueApiToken(
                    Encoding.ASCII.GetBytes("aaaaaaaa-bbbb-4ccc-8ddd-eeeeeeeeeeee"),
                    clock.GetUtcNow().AddHours(9)),
                false,
                true,
                "AUTH_SUCCEEDED"));
        }
    }
}
