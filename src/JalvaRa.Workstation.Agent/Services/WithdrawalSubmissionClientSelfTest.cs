/*
 * Runs a scripted self-test of the withdrawal submission, place directory and readback-queue
 * clients. The clients are wired to in-process HTTP handlers that check each request's shape,
 * count calls and return scripted answers that the test switches between calls. In RunAsync, one
 * vault session and one challenge are shared by a series of submissions, and each step asserts
 * which handler counters moved. QueueAsync then drives readback refreshes against a controllable
 * clock. Every passed check adds one to the returned count, and the first failed check throws.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using JalvaRa.Shared.Devices;

namespace JalvaRa.Workstation.Agent.Services;

internal static class WithdrawalSubmissionClientSelfTest
{
    /// <summary>
    /// TimeProvider whose current time is the mutable Now field, so QueueAsync can move time
    /// forward between refreshes without waiting.
    /// </summary>
    sealed class ManualClock(DateTimeOffset now) : TimeProvider
    {
        internal DateTimeOffset Now = now;

        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// Returns the number of passed checks, including those from QueueAsync, or throws
    /// InvalidOperationException at the first failed check. The steps depend on handler state left
    /// by the steps before them, so their order matters.
    /// </summary>
    internal static async Task<int> RunAsync(DevicePairingClient pairing)
    {
        using var identity = pairing.ReadTransportIdentity();
        // The binding reuses the paired identity's organization id, and its other values are fixed
        // inputs. The vault session and the challenge below are built from it, so they agree with
        // the identity the handlers check.
        var binding = new AgentAuthenticationBinding(
            10,
            Guid.NewGuid(),
            identity.OrganizationId,
            "6671000000",
            new string('a', 64),
            true);
        using var vault = new TrueApiSessionVault(TimeProvider.System);
        var now = DateTimeOffset.UtcNow;
        // Stores a session whose token and session both expire one hour from now. The returned
        // session id is what Server echoes on complete-signing and insists on in claim bodies.
        var session = vault.Replace(
            binding.TenantId,
            binding.LegalEntityId,
            binding.CertificateSha256,
            new SensitiveTrueApiToken(
                System.Text.Encoding.ASCII.GetBytes("aaaaaaaa-bbbb-4ccc-8ddd-eeeeeeeeeeee"),
                now.AddHours(1)),
            now.AddHours(1),
            new SessionAuthorityProof(
                binding,
                "synthetic",
                "synthetic",
                false,
                now,
                null,
                null)).SessionId.Value;
        int count = 0;
        var fias = Guid.NewGuid();
        // These three handlers back the main client, and their counters are asserted throughout,
        // so they must not be shared with the other clients.
        var server = new Server(identity, binding, session);
        var crpt = new Crpt();
        var read = new Read(fias);
        // The disabled client gets new handler instances, so nothing it does can move the counters
        // of server, crpt or read.
        using (var disabled = new WithdrawalSubmissionClient(
            false,
            pairing,
            vault,
            new HttpClient(new Server(identity, binding, session)),
            TrueApiDocumentSubmissionTransport.CreateForSelfTest(new Crpt(), true),
            TrueApiDocumentReadbackTransport.CreateForSelfTest(new Read(fias), true)))
        {
            try { disabled.Context(); Ok(false); }
            catch (AgentStateException ex) { Ok(ex.Code == "WITHDRAWAL_SUBMISSION_DISABLED"); }
        }
        var directoryRead = new Read(fias);
        using (var directory = new PlaceDirectoryClient(
            pairing,
            vault,
            TrueApiDocumentReadbackTransport.CreateForSelfTest(directoryRead, true)))
        {
            // The serialized context must carry the legal entity id and contain no text
            // "certificate" at all.
            var context = JsonSerializer.Serialize(directory.Context());
            Ok(context.Contains(binding.LegalEntityId.ToString("D"), StringComparison.Ordinal) &&
               !context.Contains("certificate", StringComparison.Ordinal));
            // Places must come from exactly one mods/list GET. The submission handlers must stay
            // untouched.
            var places = JsonSerializer.Serialize(await directory.PlacesAsync());
            Ok(places.Contains("Synthetic address", StringComparison.Ordinal) &&
               directoryRead.DirectoryCalls == 1 &&
               server.Calls == 0 &&
               crpt.Calls == 0);
        }
        // A vault with no session makes both directory calls fail with the same auth-required
        // code.
        using (var emptyVault = new TrueApiSessionVault(TimeProvider.System))
        using (var unauthenticated = new PlaceDirectoryClient(
            pairing,
            emptyVault,
            TrueApiDocumentReadbackTransport.CreateForSelfTest(new Read(fias), true)))
        {
            try { unauthenticated.Context(); Ok(false); }
            catch (AgentStateException ex) { Ok(ex.Code == "WITHDRAWAL_CHZ_AUTH_REQUIRED"); }
            try { await unauthenticated.PlacesAsync(); Ok(false); }
            catch (AgentStateException ex) { Ok(ex.Code == "WITHDRAWAL_CHZ_AUTH_REQUIRED"); }
        }
        // Delay is replaced with an immediately completed task, so retry backoffs in the busy and
        // lost-outcome cases below take no real time.
        using var client = new WithdrawalSubmissionClient(
            true,
            pairing,
            vault,
            new HttpClient(server),
            TrueApiDocumentSubmissionTransport.CreateForSelfTest(crpt, true),
            TrueApiDocumentReadbackTransport.CreateForSelfTest(read, true))
        {
            Delay = (_, _) => Task.CompletedTask
        };
        // Context must expose the paired device id and the session expiry, but none of the token
        // bytes stored in the vault.
        var status = JsonSerializer.Serialize(client.Context());
        Ok(status.Contains(identity.DeviceId.ToString("D"), StringComparison.Ordinal) &&
           !status.Contains("aaaaaaaa-bbbb", StringComparison.Ordinal));
        Ok(status.Contains("sessionExpiresAtUtc", StringComparison.Ordinal));
        // The challenge expires 90 seconds from now and carries the same fias id that Read's
        // directory entry reports.
        var challenge = new WithdrawalBrowserChallenge(
            Guid.NewGuid(),
            binding.TenantId,
            identity.DeviceId,
            binding.LegalEntityId,
            Guid.NewGuid(),
            Guid.NewGuid(),
            1,
            binding.CertificateSha256,
            now.AddSeconds(90),
            binding.OrganisationInn,
            "667101001",
            fias);
        // A different OwnerId must be refused by the vault before any HTTP request, which is why
        // both Calls counters must still be zero.
        try
        {
            await client.SubmitAsync(challenge with { OwnerId = Guid.NewGuid() });
            Ok(false);
        }
        catch (TrueApiSessionVaultException)
        {
            Ok(server.Calls == 0 && crpt.Calls == 0);
        }
        foreach (var rejected in new[]
        {
            "WITHDRAWAL_DEVICE_CLOCK_OUT_OF_SYNC",
            "WITHDRAWAL_SIGNATURE_OR_SESSION_REJECTED",
            "WITHDRAWAL_DEVICE_ACCESS_DENIED",
            "synthetic-private-detail"
        })
        {
            // Server answers complete-signing with 403 before decoding the receipt, so the nonce
            // is never recorded and the same challenge can succeed later at the end of this loop.
            server.RejectCompletion = rejected;
            try
            {
                await client.SubmitAsync(challenge);
                Ok(false);
            }
            catch (AgentStateException ex)
            {
                // Known codes reach the caller unchanged. The unknown code, which is also Server's
                // message text, is mapped to the reconciliation code instead.
                Ok(ex.Code == (rejected == "synthetic-private-detail"
                    ? "WITHDRAWAL_RESULT_REQUIRES_RECONCILIATION"
                    : rejected));
            }
            // A rejected completion must stop the flow before any claim, any outcome report or any
            // external post.
            Ok(crpt.Calls == 0 && server.Claims == 0 && server.Outcomes == 0);
        }
        server.RejectCompletion = null;
        // Happy path: complete-signing, one claim, one external post and one accepted outcome
        // report, with the result reported as processing.
        var result = await client.SubmitAsync(challenge);
        var text = JsonSerializer.Serialize(result);
        Ok(text.Contains("processing", StringComparison.Ordinal) &&
           crpt.Calls == 1 && server.Outcomes == 1 && server.Claims == 1);
        // Reusing the same nonce makes Server return 409 from complete-signing. The client must
        // throw without claiming or posting again.
        try
        {
            await client.SubmitAsync(challenge);
            Ok(false);
        }
        catch (AgentStateException)
        {
            Ok(crpt.Calls == 1 && server.Claims == 1);
        }
        // Server's pending route returns one receipt whose remote id equals Crpt.Remote. The
        // refresh therefore does one external GET and posts one readback, with no new submission.
        await client.RefreshReadbacksAsync();
        Ok(read.Calls == 1 && server.Readbacks == 1 && crpt.Calls == 1);
        // With LoseOutcome set, every outcome report fails with HttpRequestException after the
        // document was already posted. The submission must throw while crpt shows the single new
        // post.
        server.LoseOutcome = true;
        var other = challenge with { Nonce = Guid.NewGuid(), DocumentId = Guid.NewGuid() };
        try { await client.SubmitAsync(other); Ok(false); }
        catch (AgentStateException) { Ok(crpt.Calls == 2 && server.Claims == 2); }
        Ok(crpt.Calls == 2);
        server.LoseOutcome = false;
        // Outcomes counts failed attempts too, so beforeOutcomes + 3 means two lost reports plus
        // one accepted one. crpt.Calls == 3 shows the document was still posted only once.
        server.LoseOutcomes = 2;
        var beforeOutcomes = server.Outcomes;
        var recovered = await client.SubmitAsync(
            challenge with { Nonce = Guid.NewGuid(), DocumentId = Guid.NewGuid() });
        Ok(JsonSerializer.Serialize(recovered).Contains("processing", StringComparison.Ordinal) &&
           crpt.Calls == 3 && server.Outcomes == beforeOutcomes + 3);
        // Two 429 completions and one 503 claim must be retried through to success. Both busy
        // counters end at zero and there is one more post.
        server.BusyCompletions = 2;
        server.BusyClaims = 1;
        var busyRecovered = await client.SubmitAsync(
            challenge with { Nonce = Guid.NewGuid(), DocumentId = Guid.NewGuid() });
        var busyRecoveredText = JsonSerializer.Serialize(busyRecovered);
        Ok(busyRecoveredText.Contains("processing", StringComparison.Ordinal) &&
           crpt.Calls == 4 && server.BusyCompletions == 0 && server.BusyClaims == 0);
        // A 400 from the external post must be reported as WITHDRAWAL_CHZ_REJECTED_INVALID and
        // surface as not_sent.
        crpt.Status = HttpStatusCode.BadRequest;
        server.Released = true;
        var invalid = await client.SubmitAsync(
            challenge with { Nonce = Guid.NewGuid(), DocumentId = Guid.NewGuid() });
        var invalidText = JsonSerializer.Serialize(invalid);
        Ok(invalidText.Contains("not_sent", StringComparison.Ordinal) &&
           server.LastSafeCode == "WITHDRAWAL_CHZ_REJECTED_INVALID" && crpt.Calls == 5);
        // crpt still answers 400, so the client first reports REJECTED_INVALID and gets 409. The
        // code the server finally accepts is OUTCOME_UNKNOWN, and the result says outcome_unknown.
        server.Released = false;
        server.RejectNewCodes = true;
        var protocolUnknown = await client.SubmitAsync(
            challenge with { Nonce = Guid.NewGuid(), DocumentId = Guid.NewGuid() });
        var protocolUnknownText = JsonSerializer.Serialize(protocolUnknown);
        Ok(protocolUnknownText.Contains("outcome_unknown", StringComparison.Ordinal) &&
           server.LastSafeCode == "WITHDRAWAL_SUBMISSION_OUTCOME_UNKNOWN" && crpt.Calls == 6);
        // A 429 from the external post is reported as WITHDRAWAL_CHZ_RATE_LIMITED. Only the
        // recorded code and the post count are checked.
        crpt.Status = HttpStatusCode.TooManyRequests;
        server.RejectNewCodes = false;
        server.Released = true;
        await client.SubmitAsync(challenge with { Nonce = Guid.NewGuid(), DocumentId = Guid.NewGuid() });
        Ok(server.LastSafeCode == "WITHDRAWAL_CHZ_RATE_LIMITED" && crpt.Calls == 7);
        crpt.Status = HttpStatusCode.OK;
        // Ten busy claims outlast the client's claim retries. The client reports NOT_POSTED and
        // throws without posting, which is why crpt stays at 7. Any unused busy claims are cleared
        // on the next line.
        server.BusyClaims = 10;
        try
        {
            await client.SubmitAsync(challenge with { Nonce = Guid.NewGuid(), DocumentId = Guid.NewGuid() });
            Ok(false);
        }
        catch (AgentStateException ex)
        {
            Ok(ex.Code == "WITHDRAWAL_NOT_POSTED" &&
               server.LastSafeCode == "WITHDRAWAL_CHZ_NOT_POSTED" && crpt.Calls == 7);
        }
        server.BusyClaims = 0;
        // A claim package with a different schemaVersion must be refused before posting, and it is
        // reported as NOT_POSTED with a not_sent result.
        server.BadPackage = true;
        var notPosted = await client.SubmitAsync(
            challenge with { Nonce = Guid.NewGuid(), DocumentId = Guid.NewGuid() });
        var notPostedText = JsonSerializer.Serialize(notPosted);
        Ok(notPostedText.Contains("not_sent", StringComparison.Ordinal) &&
           server.LastSafeCode == "WITHDRAWAL_CHZ_NOT_POSTED" && crpt.Calls == 7);
        // With the outcome report lost again after a post, the client throws the reconciliation
        // code, and the post count rises to 8.
        server.BadPackage = false;
        server.Released = false;
        server.LoseOutcome = true;
        beforeOutcomes = server.Outcomes;
        try { await client.SubmitAsync(challenge with { Nonce = Guid.NewGuid(), DocumentId = Guid.NewGuid() }); Ok(false); }
        catch (AgentStateException ex) { Ok(ex.Code == "WITHDRAWAL_RESULT_REQUIRES_RECONCILIATION" && crpt.Calls == 8); }
        // With reporting restored, one refresh delivers the two outcomes lost while LoseOutcome
        // was set, with no new post. A second refresh delivers nothing, so delivered outcomes are
        // not resent.
        server.LoseOutcome = false;
        beforeOutcomes = server.Outcomes;
        await client.RefreshReadbacksAsync();
        Ok(server.Outcomes == beforeOutcomes + 2 && crpt.Calls == 8);
        await client.RefreshReadbacksAsync();
        Ok(server.Outcomes == beforeOutcomes + 2);
        count += await QueueAsync(pairing, identity, binding, session, vault, fias);
        return count;

        // Passed checks increment the shared count. A failure throws a fixed code and ends the
        // run.
        void Ok(bool condition)
        {
            if (!condition) throw new InvalidOperationException("WITHDRAWAL_CLIENT_SYNTHETIC_CHECK_FAILED");
            count++;
        }
    }

    /// <summary>
    /// Exercises readback queue scheduling with a manual clock and returns its own passed-check
    /// count. The client uses the shared vault and session, but the server side is the Queue
    /// handler.
    /// </summary>
    static async Task<int> QueueAsync(
        DevicePairingClient pairing,
        PairedDeviceToken identity,
        AgentAuthenticationBinding binding,
        Guid session,
        TrueApiSessionVault vault,
        Guid fias)
    {
        int count = 0;
        var queue = new Queue(binding);
        var reads = new QueueRead(queue);
        var crpt = new Crpt();
        // Starting from the real current time, the clock only moves when the test advances Now.
        var clock = new ManualClock(DateTimeOffset.UtcNow);
        using var client = new WithdrawalSubmissionClient(
            true,
            pairing,
            vault,
            new HttpClient(queue),
            TrueApiDocumentSubmissionTransport.CreateForSelfTest(crpt, true),
            TrueApiDocumentReadbackTransport.CreateForSelfTest(reads, true))
        {
            Delay = (_, _) => Task.CompletedTask,
            Clock = clock
        };
        // Queue returns three receipts and one continuation. Remotes 0–2 are read directly. For
        // the continuation, one doc/list call yields cand-a and cand-b, and each is read and
        // reconciled, with only cand-b matching. Remote 0 is 404, so readbacks are posted only for
        // remotes 1 and 2.
        await client.RefreshReadbacksAsync();
        var listed = string.Join(",", reads.Info);
        Ok(listed == string.Join(",", [queue.Remote[0], queue.Remote[1], queue.Remote[2], "cand-a", "cand-b"]) &&
           queue.Readbacks == 2 && reads.Lists == 1 && queue.Reconciles == 2 &&
           queue.Matched == 1 && crpt.Calls == 0);
        // After 30 seconds, remote 0, which was not found, is not read again while remotes 1 and 2
        // are. The client also sends document 0 as the only entry in the pending request's skip
        // list.
        clock.Now = clock.Now.AddSeconds(30);
        reads.Info.Clear();
        await client.RefreshReadbacksAsync();
        Ok(!reads.Info.Contains(queue.Remote[0]) &&
           reads.Info.Contains(queue.Remote[1]) &&
           reads.Info.Contains(queue.Remote[2]));
        Ok(queue.LastSkip.Length == 1 && queue.LastSkip[0] == queue.Document(0));
        // At 61 seconds with reads rate-limited, exactly one read is attempted. The client stops
        // the pass at the first 429, which carries a 120-second Retry-After.
        clock.Now = clock.Now.AddSeconds(31);
        reads.Info.Clear();
        reads.RateLimited = true;
        await client.RefreshReadbacksAsync();
        Ok(reads.Info.Count == 1);
        // Sixty seconds after the 429, which is inside Retry-After, there are no reads. Pending ==
        // 3 shows the server was not even asked for work this time.
        clock.Now = clock.Now.AddSeconds(60);
        reads.Info.Clear();
        reads.RateLimited = false;
        await client.RefreshReadbacksAsync();
        Ok(reads.Info.Count == 0 && queue.Pending == 3);
        // At 121 seconds after the 429, the Retry-After has passed and reads resume. The queue
        // flow never posts a document.
        clock.Now = clock.Now.AddSeconds(61);
        await client.RefreshReadbacksAsync();
        Ok(reads.Info.Count > 0 && crpt.Calls == 0);
        // Thirty valid numbers followed by one containing a space, wrapped in a results object.
        var largeMetadata =
            "{\"results\":[" +
            string.Join(",", Enumerable.Range(0, 30).Select(i => "{\"number\":\"n" + i + "\"}")) +
            ",{\"number\":\"bad id\"}]}";
        // The result is capped at 20 numbers, accepts both a results object and a bare array,
        // drops duplicates, drops numbers with a space and entries without a number, and returns
        // an empty list for non-JSON input.
        Ok(WithdrawalSubmissionClient.CandidateNumbers(System.Text.Encoding.UTF8.GetBytes(largeMetadata)).Count == 20 &&
           string.Join(",", WithdrawalSubmissionClient.CandidateNumbers(
               "[{\"number\":\"x-1\"},{\"number\":\"x-1\"},{\"number\":\"bad id\"},{\"other\":1}]"u8)) ==
           "x-1" &&
           WithdrawalSubmissionClient.CandidateNumbers("not json"u8).Count == 0);
        return count;

        void Ok(bool condition)
        {
            if (!condition) throw new InvalidOperationException("WITHDRAWAL_QUEUE_SYNTHETIC_CHECK_FAILED");
            count++;
        }
    }

    /// <summary>
    /// Server-side handler for the queue test. It dispatches on the last path segment and, unlike
    /// Server, does not check host, method or headers.
    /// </summary>
    sealed class Queue(AgentAuthenticationBinding binding) : HttpMessageHandler
    {
        private readonly Guid scope = Guid.NewGuid();
        /// <summary>
        /// Documents 0–2 are returned as receipts with Remote[0..2], and document 3 as the single
        /// continuation. Each receipt's attempt id equals its document id.
        /// </summary>
        private readonly Guid[] documents = [
            Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid()];
        AgentAuthenticationBinding entity = binding;
        internal readonly string[] Remote = [Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("D"), Guid.NewGuid().ToString("D")];
        internal int Readbacks;
        internal int Reconciles;
        internal int Matched;
        internal int Pending;
        internal Guid[] LastSkip = Array.Empty<Guid>();
        internal Guid Document(int index) => documents[index];

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken ct)
        {
            // Every route reads the request body as JSON, so a request without content or with a
            // non-JSON body fails here.
            var body = await request.Content!.ReadAsByteArrayAsync(ct);
            using var json = JsonDocument.Parse(body);
            var path = request.RequestUri!.AbsolutePath.Split('/');
            object? value;
            switch (path[^1])
            {
                case "pending":
                    // The skip list the client sends is recorded, but the reply is the same three
                    // receipts regardless of it.
                    Pending++; LastSkip = json.RootElement.GetProperty("skip").EnumerateArray().Select(item => item.GetGuid()).ToArray();
                    value = new
                    {
                        receipts = Enumerable.Range(0, 3).Select(i => new
                        {
                            tenantId = scope,
                            documentId = documents[i],
                            receiptAttemptId = documents[i],
                            legalEntityId = entity.LegalEntityId,
                            remoteDocumentId = Remote[i],
                            certificateSha256 = entity.CertificateSha256
                        }).ToArray(),
                        continuations = new[]
                        {
                            new
                            {
                                // The continuation was last updated five minutes before each
                                // pending call and carries no remote id, so the client must look
                                // for candidates.
                                tenantId = scope,
                                documentId = documents[3],
                                receiptAttemptId = documents[3],
                                legalEntityId = entity.LegalEntityId,
                                certificateSha256 = entity.CertificateSha256,
                                updatedAtUtc = DateTimeOffset.UtcNow.AddMinutes(-5)
                            }
                        }
                    };
                    break;
                case "readback":
                    Readbacks++; value = new { accepted = true }; break;
                // Counts every reconcile post and reports a match only for candidate "cand-b".
                case "reconcile":
                {
                    Reconciles++;
                    var candidate = json.RootElement.GetProperty("candidateDocumentId").GetString();
                    bool match = candidate == "cand-b";
                    if (match) Matched++;
                    value = new { changed = true, matched = match };
                    break;
                }
                // Any other route throws, which makes the client call, and with it the self-test,
                // fail.
                default:
                    throw new InvalidOperationException("SYNTHETIC_UNEXPECTED_ROUTE");
            }
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                RequestMessage = request,
                Content = JsonContent.Create(value)
            };
        }
    }

    /// <summary>
    /// Handles external GETs for the queue test. It records which remote ids were read, serves a
    /// fixed candidate list, and can answer with 429 or 404.
    /// </summary>
    sealed class QueueRead(Queue queue) : HttpMessageHandler
    {
        internal readonly List<string> Info = new();
        internal int Lists;
        internal bool RateLimited;

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken ct)
        {
            // Only GET requests to the external host are accepted.
            if (request.RequestUri?.Host != "markirovka.crpt.ru" ||
                request.Method != HttpMethod.Get)
            {
                throw new InvalidOperationException("SYNTHETIC_GET_CONTRACT");
            }
            var absolutePath = request.RequestUri.AbsolutePath;
            // The list endpoint always returns cand-a then cand-b, the order the first refresh
            // assertion expects.
            if (absolutePath.EndsWith("/doc/list", StringComparison.Ordinal))
            {
                Lists++;
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
                {
                    RequestMessage = request,
                    Content = JsonContent.Create(new
                    {
                        results = new[] { new { number = "cand-a" }, new { number = "cand-b" } }
                    })
                });
            }
            // The remote id is taken from the second-to-last path segment, and it is recorded
            // before any status decision.
            var segments = absolutePath.Split('/');
            var remote = segments[^2];
            Info.Add(remote);
            // Rate limiting is checked before the not-found case, so every read gets 429 while it
            // is set.
            if (RateLimited)
            {
                var limited = new HttpResponseMessage(HttpStatusCode.TooManyRequests)
                {
                    RequestMessage = request
                };
                limited.Headers.RetryAfter =
                    new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(120));
                return Task.FromResult(limited);
            }
            // Remote[0] is always reported as not found, which is what places its document in the
            // skip list.
            if (remote == queue.Remote[0])
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound)
                {
                    RequestMessage = request
                });
            }
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                RequestMessage = request,
                Content = JsonContent.Create(new { status = "IN_PROGRESS" })
            });
        }
    }

    /// <summary>
    /// Server-side handler for the submission flow. It enforces the request contract, decodes the
    /// signed receipt, and lets each scenario flag inject busy, rejected, lost or conflicting
    /// answers.
    /// </summary>
    sealed class Server(
        PairedDeviceToken identity,
        AgentAuthenticationBinding binding,
        Guid session) : HttpMessageHandler
    {
        /// <summary>
        /// Nonces from accepted completions. A repeated nonce gets 409, so each challenge completes
        /// at most once.
        /// </summary>
        private readonly HashSet<Guid> seen = new();
        PairedDeviceToken device = identity;
        AgentAuthenticationBinding entity = binding;
        Guid sessionGuid = session;
        /// <summary>
        /// The document and attempt from the latest accepted completion. The claim and pending
        /// routes use them.
        /// </summary>
        private Guid document;
        private Guid attempt;
        private readonly Guid scope = Guid.NewGuid();
        internal int Calls;
        internal int Claims;
        internal int Outcomes;
        internal int Readbacks;
        internal int LoseOutcomes;
        internal int BusyCompletions;
        internal int BusyClaims;
        internal bool LoseOutcome;
        internal bool Released;
        internal bool RejectNewCodes;
        internal bool BadPackage;
        internal string? RejectCompletion;
        internal string? LastSafeCode;

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken ct)
        {
            // Calls is incremented before the contract check, so even a rejected request shows up
            // in the count.
            Calls++;
            // Requests must be POSTs to the primary server host, carry the paired device's encoded
            // credential and have the request marker header. Otherwise the handler throws.
            if (request.RequestUri?.Host != VelrinixServerAddresses.Primary.Host ||
                request.Headers.Authorization?.Parameter != device.Encode() ||
                request.Method != HttpMethod.Post ||
                !request.Headers.Contains("X-VELRINIX-Request"))
            {
                throw new InvalidOperationException("SYNTHETIC_SERVER_CONTRACT");
            }
            var body = await request.Content!.ReadAsByteArrayAsync(ct);
            using var json = JsonDocument.Parse(body);
            var root = json.RootElement;
            var operation = request.RequestUri!.AbsolutePath.Split('/')[^1];
            object? value;
            switch (operation)
            {
                case "complete-signing":
                    // Busy is checked before rejection and before any decoding, so a busy
                    // completion consumes neither the nonce nor a rejection.
                    if (BusyCompletions > 0)
                    {
                        BusyCompletions--;
                        return new HttpResponseMessage(HttpStatusCode.TooManyRequests)
                        {
                            RequestMessage = request,
                            Content = JsonContent.Create(
                                new { safeCode = "WITHDRAWAL_BUSY" })
                        };
                    }
                    if (RejectCompletion is not null)
                    {
                        return new HttpResponseMessage(HttpStatusCode.Forbidden)
                        {
                            RequestMessage = request,
                            Content = JsonContent.Create(new
                            {
                                safeCode = RejectCompletion,
                                message = "synthetic-private-detail"
                            })
                        };
                    }
                    // The receipt is decoded with a copy of the device credential, and both
                    // buffers are zeroed in finally even when decoding throws.
                    var receipt = root.GetProperty("receiptBase64").GetString()!;
                    var bytes = Convert.FromBase64String(receipt);
                    var secret = device.CopyCredential();
                    WithdrawalSessionReceipt parsed;
                    try
                    {
                        parsed = WithdrawalSessionReceiptCodec.Decode(bytes, secret, DateTimeOffset.UtcNow);
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(bytes);
                        CryptographicOperations.ZeroMemory(secret);
                    }
                    if (!seen.Add(parsed.Nonce))
                    {
                        return new HttpResponseMessage(HttpStatusCode.Conflict)
                        {
                            RequestMessage = request
                        };
                    }
                    document = parsed.DocumentId;
                    // Each accepted completion gets a new attempt id, which the following claim
                    // must echo.
                    attempt = Guid.NewGuid();
                    value = new
                    {
                        documentId = document,
                        attemptId = attempt,
                        tenantId = scope,
                        sessionId = sessionGuid,
                        certificateSha256 = entity.CertificateSha256
                    };
                    break;
                case "claim":
                    // While BusyClaims is positive, each claim gets a 503 retry-safe answer
                    // without counting as a claim.
                    if (BusyClaims > 0)
                    {
                        BusyClaims--;
                        return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
                        {
                            RequestMessage = request,
                            Content = JsonContent.Create(new
                            {
                                safeCode = "WITHDRAWAL_RETRY_SAFE"
                            })
                        };
                    }
                    // Claims is counted before the contract check, so a mismatched attempt or
                    // session still increments it before the throw.
                    Claims++;
                    if (root.GetProperty("attemptId").GetGuid() != attempt ||
                        root.GetProperty("sessionId").GetGuid() != sessionGuid)
                    {
                        throw new InvalidOperationException("SYNTHETIC_CLAIM_CONTRACT");
                    }
                    // With BadPackage set, the schemaVersion is changed. The payload is a small
                    // JSON literal, and the signature is 256 zero bytes.
                    value = new
                    {
                        schemaVersion = BadPackage
                            ? "synthetic-other-schema"
                            : "jalvara.withdrawal-transport.v1",
                        attemptId = attempt,
                        deviceId = device.DeviceId,
                        sessionId = sessionGuid,
                        certificateSha256 = entity.CertificateSha256,
                        payloadBase64 = Convert.ToBase64String(
                            "{\"synthetic\":true}"u8),
                        signatureBase64 = Convert.ToBase64String(new byte[256])
                    };
                    break;
                case "outcome":
                    // Outcomes is counted before the simulated disconnects, so lost reports raise
                    // it as well.
                    Outcomes++;
                    if (LoseOutcome) throw new HttpRequestException("synthetic disconnect");
                    if (LoseOutcomes > 0)
                    {
                        LoseOutcomes--;
                        throw new HttpRequestException("synthetic disconnect");
                    }
                    // A missing or non-string safeCode is treated as null. GetProperty still
                    // throws if the property is absent.
                    var code = root.GetProperty("safeCode").ValueKind ==
                            JsonValueKind.String
                        ? root.GetProperty("safeCode").GetString()
                        : null;
                    // Under RejectNewCodes, the three external-result codes get 409 and are not
                    // recorded, so LastSafeCode only ever holds an accepted code.
                    if (RejectNewCodes && code is
                        "WITHDRAWAL_CHZ_REJECTED_INVALID" or
                        "WITHDRAWAL_CHZ_RATE_LIMITED" or
                        "WITHDRAWAL_CHZ_NOT_POSTED")
                    {
                        return new HttpResponseMessage(HttpStatusCode.Conflict)
                        {
                            RequestMessage = request,
                            Content = JsonContent.Create(
                                new { safeCode = "WITHDRAWAL_STATE_CONFLICT" })
                        };
                    }
                    LastSafeCode = code;
                    value = new { changed = true, released = Released };
                    break;
                case "readback":
                    Readbacks++; value = new { accepted = true }; break;
                // Returns one receipt for the latest completed document, with the same remote id
                // Crpt returns on a successful post.
                case "pending":
                    value = new { receipts = new[] {
                    new {
                        tenantId = scope,
                        documentId = document,
                        receiptAttemptId = attempt,
                        legalEntityId = entity.LegalEntityId,
                        remoteDocumentId = "11111111-2222-4333-8444-555555555555",
                        certificateSha256 = entity.CertificateSha256
                    } } };
                    break;
                default:
                    throw new InvalidOperationException("SYNTHETIC_UNEXPECTED_ROUTE");
            }
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                RequestMessage = request,
                Content = JsonContent.Create(value)
            };
        }
    }

    /// <summary>
    /// Handles external POSTs. It counts accepted posts and returns either the fixed remote id or
    /// an error status.
    /// </summary>
    sealed class Crpt : HttpMessageHandler
    {
        internal HttpStatusCode Status = HttpStatusCode.OK;
        internal int Calls;
        /// <summary>
        /// Server's pending route uses the same value, so readbacks refer to the document this
        /// handler reported as posted.
        /// </summary>
        internal const string Remote = "11111111-2222-4333-8444-555555555555";

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken ct)
        {
            if (request.RequestUri?.Host != "markirovka.crpt.ru" ||
                request.Method != HttpMethod.Post)
            {
                throw new InvalidOperationException("SYNTHETIC_POST_CONTRACT");
            }
            // Counted only after the host and method check passes.
            Calls++;
            // Any non-OK status comes with a JSON error body, so the client's handling of error
            // text is exercised.
            if (Status != HttpStatusCode.OK)
            {
                return Task.FromResult(new HttpResponseMessage(Status)
                {
                    RequestMessage = request,
                    Content = new StringContent(
                        "{\"error_message\":\"synthetic-private\"}",
                        System.Text.Encoding.UTF8,
                        "application/json")
                });
            }
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                RequestMessage = request,
                Content = new StringContent(
                    Remote,
                    System.Text.Encoding.UTF8,
                    "text/plain")
            });
        }
    }

    /// <summary>
    /// Handles external GETs for the directory and readback paths.
    /// </summary>
    sealed class Read : HttpMessageHandler
    {
        private static readonly string[] Groups = ["lp"];
        private Guid fiasId;
        internal int Calls;
        internal int DirectoryCalls;
        public Read(Guid fias) => fiasId = fias;

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken ct)
        {
            if (request.RequestUri?.Host != "markirovka.crpt.ru" ||
                request.Method != HttpMethod.Get)
            {
                throw new InvalidOperationException("SYNTHETIC_GET_CONTRACT");
            }
            // Directory listing: one entry on a single page, with the fias id given to the
            // constructor and the address the places check looks for.
            if (request.RequestUri.AbsolutePath.EndsWith(
                    "/mods/list",
                    StringComparison.Ordinal))
            {
                DirectoryCalls++;
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
                {
                    RequestMessage = request,
                    Content = JsonContent.Create(new
                    {
                        result = new[]
                        {
                            new
                            {
                                inn = "6671000000",
                                kpp = "667101001",
                                fiasId = fiasId,
                                productGroups = Groups,
                                address = "Synthetic address"
                            }
                        },
                        total = 1,
                        nextPage = false
                    })
                });
            }
            // Any other GET counts as a document read and always reports IN_PROGRESS.
            Calls++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                RequestMessage = request,
                Content = JsonContent.Create(new { status = "IN_PROGRESS" })
            });
        }
    }
}
