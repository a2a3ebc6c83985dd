/*
 * Builds a signed document submission once, posts it through an HTTP transport, and reduces the
 * response to an observation that either carries a canonical document GUID or asks for
 * reconciliation. SingleUseDocumentSubmission validates identity fields and sizes, then serializes
 * a four-field JSON envelope with a base64 payload and detached CMS. It hands that envelope out at
 * most once and zeroes it when it is disposed. The transport wraps an HttpClient built over a
 * locked-down handler, and ParseIdentifier turns response bytes into a
 * DocumentSubmissionObservation. The self-test drives SubmitOnceAsync against a fake handler and a
 * session vault, and returns the number of assertions that passed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JalvaRa.Workstation.Agent.Services;

internal sealed partial class TrueApiDocumentSubmissionTransport : IDisposable
{
    /// <summary>
    /// Built with disposeHandler set to true, so Dispose also disposes the handler passed in; a
    /// handler given to CreateForSelfTest must not be reused after the transport is disposed.
    /// </summary>
    private readonly HttpClient client;
    /// <summary>
    /// The self-test expects a transport built with this flag false to refuse sends with
    /// WITHDRAWAL_SUBMISSION_DISABLED.
    /// </summary>
    private readonly bool enabled;

    private TrueApiDocumentSubmissionTransport(HttpMessageHandler handler,bool enabled)
    {
        client=new HttpClient(handler,true);
        this.enabled=enabled;
    }

    /// <summary>
    /// Defaults to disabled, so a production caller must pass true explicitly. Redirects are off,
    /// so a 3xx such as 302 comes back as a status and is not followed. Cookies, proxy and
    /// decompression are also off, there is one connection per server and connects time out after
    /// 10 seconds. Pooled connections are reopened every five minutes.
    /// </summary>
    internal static TrueApiDocumentSubmissionTransport CreateHardened(bool enabled=false)
    {
        return new TrueApiDocumentSubmissionTransport(new SocketsHttpHandler
        {
            AllowAutoRedirect=false,
            UseCookies=false,
            UseProxy=false,
            AutomaticDecompression=DecompressionMethods.None,
            MaxConnectionsPerServer=1,
            ConnectTimeout=TimeSpan.FromSeconds(10),
            PooledConnectionLifetime=TimeSpan.FromMinutes(5)
        },enabled);
    }

    /// <summary>
    /// Takes any handler so tests can fake responses. Unlike CreateHardened, it defaults to
    /// enabled.
    /// </summary>
    internal static TrueApiDocumentSubmissionTransport CreateForSelfTest(HttpMessageHandler handler,bool enabled=true)
    {
        return new TrueApiDocumentSubmissionTransport(handler,enabled);
    }

    /// <summary>
    /// Trims ASCII tab, LF, CR and space from both ends, removes one pair of quotes, and accepts
    /// only a 36-character hyphenated GUID that is not all zeros. A body of {} (2 bytes), 257 x
    /// characters, or the empty GUID all give Unknown.
    /// </summary>
    private static DocumentSubmissionObservation ParseIdentifier(ReadOnlySpan<byte> bytes)
    {
        while(!bytes.IsEmpty&&bytes[0] is 9 or 10 or 13 or 32)
        {
            bytes=bytes[1..];
        }
        while(!bytes.IsEmpty&&bytes[^1] is 9 or 10 or 13 or 32)
        {
            bytes=bytes[..^1];
        }
        // Quotes are removed only when the whole trimmed length is 38, which is a quoted
        // 36-character GUID. A quoted value of any other length keeps its quotes and fails the
        // 36-byte check.
        if(bytes.Length==38&&bytes[0]==(byte)'"'&&bytes[^1]==(byte)'"')
        {
            bytes=bytes[1..^1];
        }
        if(bytes.Length!=36)
        {
            return DocumentSubmissionObservation.Unknown;
        }
        // This pre-check lets only ASCII hex digits and hyphens reach Encoding.ASCII, so nothing
        // is silently replaced. TryParseExact with "D" then enforces where the hyphens sit.
        foreach(byte c in bytes)
        {
            if(!char.IsAsciiHexDigit((char)c)&&c!=(byte)'-')
            {
                return DocumentSubmissionObservation.Unknown;
            }
        }
        string text=Encoding.ASCII.GetString(bytes);
        // Formatting with "D" normalizes to lowercase, whatever case the server used.
        return Guid.TryParseExact(text,"D",out Guid value)&&value!=Guid.Empty
            ? new DocumentSubmissionObservation(value.ToString("D"))
            : DocumentSubmissionObservation.Unknown;
    }

    public void Dispose()
    {
        client.Dispose();
    }
}

internal sealed class SingleUseDocumentSubmission:IDisposable
{
    /// <summary>
    /// Null once taken or disposed. Interlocked.Exchange gives the array to exactly one caller,
    /// which is why the self-test expects eight concurrent sends to produce one post and seven
    /// denials.
    /// </summary>
    private byte[]? envelope;

    internal Guid TenantId{get;}
    internal Guid OwnerId{get;}
    internal Guid AttemptId{get;}
    internal Guid SessionId{get;}
    internal string SignerCertificateSha256{get;}

    internal SingleUseDocumentSubmission(Guid tenantId,Guid ownerId,Guid committedAttemptId,Guid sessionId,
        string verifiedSignerCertificateSha256,ReadOnlySpan<byte> exactPayload,
        ReadOnlySpan<byte> detachedCms)
    {
        // Requires non-empty GUIDs and a 64-character hex SHA-256 string, which may be upper or
        // lower case. The payload must be 2 to 2097152 bytes and the CMS 256 to 98304 bytes. A
        // failure throws before any field is assigned.
        if(tenantId==Guid.Empty||ownerId==Guid.Empty||committedAttemptId==Guid.Empty||sessionId==Guid.Empty||
            verifiedSignerCertificateSha256 is null||verifiedSignerCertificateSha256.Length!=64||
            !verifiedSignerCertificateSha256.All(char.IsAsciiHexDigit)||exactPayload.Length<2||
            exactPayload.Length>2097152||detachedCms.Length<256||detachedCms.Length>98304)
        {
            throw new InvalidOperationException("WITHDRAWAL_SUBMISSION_CONTENT_INVALID");
        }
        TenantId=tenantId;
        OwnerId=ownerId;
        AttemptId=committedAttemptId;
        SessionId=sessionId;
        // Stored in lowercase, so an uppercase input hash is held as its lowercase form.
        SignerCertificateSha256=verifiedSignerCertificateSha256.ToLowerInvariant();
        using MemoryStream stream=new(((exactPayload.Length+2)/3+(detachedCms.Length+2)/3)*4+128);
        try
        {
            // Disposing the writer flushes its buffered output, so ToArray must come after this
            // block or the envelope would be truncated.
            using(Utf8JsonWriter writer=new(stream))
            {
                writer.WriteStartObject();
                writer.WriteString("document_format","MANUAL");
                writer.WriteBase64String("product_document",exactPayload);
                writer.WriteBase64String("signature",detachedCms);
                writer.WriteString("type","LK_RECEIPT");
                writer.WriteEndObject();
            }
            envelope=stream.ToArray();
        }
        finally
        {
            // Runs even when serialization fails. The capacity constructor makes the buffer
            // exposable, so the written region of the stream's internal array is zeroed and only
            // the ToArray copy survives.
            if(stream.TryGetBuffer(out ArraySegment<byte> buffer))
            {
                CryptographicOperations.ZeroMemory(buffer.AsSpan());
            }
        }
    }

    /// <summary>
    /// Atomic take. The caller then owns the returned array, and any later call throws
    /// ALREADY_CONSUMED. The self-test shows that a failed or uncertain send still consumes the
    /// submission.
    /// </summary>
    internal byte[] TakeOnce()
    {
        return Interlocked.Exchange(ref envelope,null)
            ?? throw new InvalidOperationException("WITHDRAWAL_SUBMISSION_ALREADY_CONSUMED");
    }

    /// <summary>
    /// Returns fixed text, so logging the object never prints identifiers or envelope bytes.
    /// </summary>
    public override string ToString()
    {
        return "SingleUseDocumentSubmission[redacted]";
    }

    /// <summary>
    /// Zeroes the envelope only if it was never taken. After TakeOnce the field is null and nothing
    /// is cleared here, and a TakeOnce after Dispose throws ALREADY_CONSUMED.
    /// </summary>
    public void Dispose()
    {
        byte[]? owned=Interlocked.Exchange(ref envelope,null);
        if(owned is not null)
        {
            CryptographicOperations.ZeroMemory(owned);
        }
    }
}

internal sealed class DocumentSubmissionObservation
{
    /// <summary>
    /// A null id gives SafeCode WITHDRAWAL_SUBMISSION_OUTCOME_UNKNOWN and RequiresReconciliation
    /// true.
    /// </summary>
    internal static DocumentSubmissionObservation Unknown{get;}=new(null);

    public DocumentSubmissionObservation(string? documentId,string? safeCode=null)
    {
        DocumentId=documentId;
        // An explicit code overrides the default. The self-test expects 403 and 401 to give
        // specific codes that still require reconciliation, because no id is set.
        SafeCode=safeCode ?? (documentId is null
            ? "WITHDRAWAL_SUBMISSION_OUTCOME_UNKNOWN"
            : "WITHDRAWAL_DOCUMENT_PROCESSING");
    }

    internal string? DocumentId{get;}
    internal string SafeCode{get;}
    /// <summary>
    /// Depends only on the id, whatever SafeCode says.
    /// </summary>
    internal bool RequiresReconciliation=>DocumentId is null;

    public override string ToString()
    {
        return RequiresReconciliation ? "Submission[unknown]" : "Submission[processing]";
    }
}

internal static class TrueApiDocumentSubmissionTransportSelfTest
{
    /// <summary>
    /// Each Assert either throws with the check name or increments count. Checks run in order and
    /// share the handler, the vault and the session, so later checks rely on the state earlier ones
    /// left behind.
    /// </summary>
    internal static async Task<int> RunAsync()
    {
        int count=0;
        Clock clock=new();
        AgentAuthenticationBinding binding=new(10,Guid.NewGuid(),Guid.NewGuid(),"6671000000",
            new string('a',64),true);
        using TrueApiSessionVault vault=new(clock);
        TrueApiSessionSnapshot snapshot=vault.Replace(binding.TenantId,binding.LegalEntityId,
            binding.CertificateSha256,new SensitiveTrueApiToken("aaaaaaaa-bbbb-4ccc-8ddd-eeeeeeeeeeee"u8.ToArray(),
                clock.GetUtcNow().AddHours(1)),
            clock.GetUtcNow().AddHours(1),
            new SessionAuthorityProof(binding,"synthetic","synthetic",false,clock.GetUtcNow(),null));
        Guid session=snapshot.SessionId!.Value;
        Handler handler=new();
        using TrueApiDocumentSubmissionTransport transport=TrueApiDocumentSubmissionTransport
            .CreateForSelfTest(handler);
        SingleUseDocumentSubmission Create()
        {
            return new SingleUseDocumentSubmission(binding.TenantId,binding.LegalEntityId,Guid.NewGuid(),
                session,binding.CertificateSha256,"{}"u8,new byte[256]);
        }
        Task<DocumentSubmissionObservation> Send(SingleUseDocumentSubmission submission)
        {
            return transport.SubmitOnceAsync(vault,session,binding.TenantId,binding.LegalEntityId,submission,
                CancellationToken.None);
        }
        void Assert(bool passed,string name)
        {
            if(!passed)
            {
                throw new InvalidOperationException("DOCUMENT_SUBMISSION_SELF_TEST_FAILED: "+name);
            }
            count++;
        }

        using(SingleUseDocumentSubmission submission=Create())
        {
            // System.Text.Json serializes only public properties, so "{}" shows that none of the
            // internal fields or the envelope leak through default serialization.
            Assert(JsonSerializer.Serialize(submission)=="{}","no_payload_serialization");
            DocumentSubmissionObservation accepted=await Send(submission);
            Assert(!accepted.RequiresReconciliation&&accepted.DocumentId=="11111111-2222-4333-8444-555555555555"
                &&handler.ValidEnvelope,"exact_signed_envelope_pending_only");
            Assert(JsonSerializer.Serialize(accepted)=="{}","opaque_transport_observation");
            // The second send must be rejected before any HTTP call, leaving handler.Calls at 1.
            Assert(await Denied(()=>Send(submission),"WITHDRAWAL_SUBMISSION_ALREADY_CONSUMED")&&handler.Calls==1,
                "no_second_send");
        }
        // A 201 response with a JSON-quoted GUID exercises the 38-to-36 quote stripping.
        handler.Status=HttpStatusCode.Created;
        handler.Body="\"11111111-2222-4333-8444-555555555555\"";
        using(SingleUseDocumentSubmission submission=Create())
        {
            DocumentSubmissionObservation accepted=await Send(submission);
            Assert(!accepted.RequiresReconciliation,"created_json_identifier");
        }
        // Every listed status, including an unfollowed 302, must make exactly one call, yield an
        // observation that needs reconciliation, and leave the submission consumed.
        foreach(HttpStatusCode status in new[]
        {
            HttpStatusCode.BadRequest,HttpStatusCode.Forbidden,HttpStatusCode.NotFound,
            HttpStatusCode.Conflict,HttpStatusCode.TooManyRequests,HttpStatusCode.BadGateway,
            HttpStatusCode.Found
        })
        {
            handler.Status=status;
            using SingleUseDocumentSubmission submission=Create();
            int before=handler.Calls;
            DocumentSubmissionObservation observed=await Send(submission);
            Assert(observed.RequiresReconciliation&&handler.Calls==before+1,
                "http_uncertainty_no_retry_"+((int)status).ToString());
            if(status==HttpStatusCode.Forbidden)
            {
                Assert(observed.SafeCode=="WITHDRAWAL_CHZ_ACCESS_DENIED","access_denial_safe_reason");
            }
            Assert(await Denied(()=>Send(submission),"WITHDRAWAL_SUBMISSION_ALREADY_CONSUMED")
                &&handler.Calls==before+1,"failed_attempt_consumed");
        }
        handler.Status=HttpStatusCode.OK;
        // Each malformed 200 body must give Unknown, never a success.
        foreach(string invalid in new[]
        {
            "","{}","{\"error\":\"untrusted detail\"}","unknown",new string('x',257),Guid.Empty.ToString("D")
        })
        {
            handler.Body=invalid;
            using SingleUseDocumentSubmission submission=Create();
            Assert((await Send(submission)).RequiresReconciliation,"invalid_response_not_success");
        }
        handler.Body="11111111-2222-4333-8444-555555555555";
        // The fake throws after reading the request, so the post may have reached the server. The
        // outcome must be unknown and never retried.
        handler.Throw=true;
        using(SingleUseDocumentSubmission submission=Create())
        {
            int before=handler.Calls;
            DocumentSubmissionObservation observed=await Send(submission);
            Assert(observed.RequiresReconciliation&&handler.Calls==before+1,"timeout_unknown");
            Assert(await Denied(()=>Send(submission),"WITHDRAWAL_SUBMISSION_ALREADY_CONSUMED"),
                "timeout_never_retried");
        }
        handler.Throw=false;
        using(SingleUseDocumentSubmission submission=Create())
        {
            int before=handler.Calls;
            // Eight parallel sends of one submission; only the first TakeOnce can succeed.
            string[] outcomes=await Task.WhenAll(Enumerable.Range(0,8).Select(async _=>
            {
                try
                {
                    DocumentSubmissionObservation observed=await Send(submission);
                    return observed.RequiresReconciliation ? "UNKNOWN" : "SENT";
                }
                catch(InvalidOperationException e) when(e.Message=="WITHDRAWAL_SUBMISSION_ALREADY_CONSUMED")
                {
                    return "DENIED";
                }
            }));
            Assert(outcomes.Count(x=>x=="SENT")==1&&outcomes.Count(x=>x=="DENIED")==7
                &&handler.Calls==before+1,"concurrent_same_attempt_one_post");
        }

        // Uses its own handler, so a refused send cannot change the shared call count.
        using(TrueApiDocumentSubmissionTransport disabled=TrueApiDocumentSubmissionTransport
            .CreateForSelfTest(new Handler(),false))
        using(SingleUseDocumentSubmission submission=Create())
        {
            Task<DocumentSubmissionObservation> DisabledSend()
            {
                return disabled.SubmitOnceAsync(vault,session,binding.TenantId,binding.LegalEntityId,
                    submission,CancellationToken.None);
            }
            Assert(await Denied(DisabledSend,"WITHDRAWAL_SUBMISSION_DISABLED"),"disabled_transport");
        }
        // The owner differs from the binding's LegalEntityId, so the send must fail with
        // SCOPE_MISMATCH.
        using(SingleUseDocumentSubmission wrongOwner=new(binding.TenantId,Guid.NewGuid(),Guid.NewGuid(),
            session,binding.CertificateSha256,"{}"u8,new byte[256]))
        {
            Task<DocumentSubmissionObservation> OwnerSend()
            {
                return Send(wrongOwner);
            }
            Assert(await Denied(OwnerSend,"WITHDRAWAL_SUBMISSION_SCOPE_MISMATCH"),"owner_binding");
        }
        // A signer hash that differs from the session's must raise a vault exception before any
        // post.
        using(SingleUseDocumentSubmission submission=new(binding.TenantId,binding.LegalEntityId,Guid.NewGuid(),
            session,new string('b',64),"{}"u8,new byte[256]))
        {
            int before=handler.Calls;
            try
            {
                await Send(submission);
                Assert(false,"different_signer");
            }
            catch(TrueApiSessionVaultException e)
            {
                Assert(e.Code=="WITHDRAWAL_SIGNER_SESSION_MISMATCH"&&handler.Calls==before,
                    "different_signer_no_post");
            }
        }
        using(SingleUseDocumentSubmission wrongSession=new(binding.TenantId,binding.LegalEntityId,Guid.NewGuid(),
            Guid.NewGuid(),binding.CertificateSha256,"{}"u8,new byte[256]))
        {
            int before=handler.Calls;
            Assert(await Denied(()=>Send(wrongSession),"WITHDRAWAL_SUBMISSION_SCOPE_MISMATCH")
                &&handler.Calls==before,"replacement_session_no_post");
        }
        // A 401 must return AUTH_REQUIRED and leave the vault with no current snapshot.
        handler.Status=HttpStatusCode.Unauthorized;
        using(SingleUseDocumentSubmission submission=Create())
        {
            DocumentSubmissionObservation observed=await Send(submission);
            Assert(observed.SafeCode=="WITHDRAWAL_CHZ_AUTH_REQUIRED"&&observed.RequiresReconciliation
                &&!vault.GetSnapshot().Present,"unauthorized_clears_only_current_session");
        }
        // After suspension the send must throw from the vault without posting.
        vault.SuspendAuthority(session);
        using(SingleUseDocumentSubmission submission=Create())
        {
            int before=handler.Calls;
            try
            {
                await Send(submission);
                Assert(false,"stale_authority");
            }
            catch(TrueApiSessionVaultException)
            {
                Assert(handler.Calls==before,"stale_authority_no_post");
            }
        }
        return count;
    }

    /// <summary>
    /// Returns true only for an InvalidOperationException with exactly this message; any other
    /// exception type propagates to the caller.
    /// </summary>
    private static async Task<bool> Denied(Func<Task<DocumentSubmissionObservation>> action,string code)
    {
        try
        {
            await action();
            return false;
        }
        catch(InvalidOperationException e)
        {
            return e.Message==code;
        }
    }

    private sealed class Handler:HttpMessageHandler
    {
        internal const string RemoteId="11111111-2222-4333-8444-555555555555";
        internal int Calls{get;private set;}
        internal bool ValidEnvelope{get;private set;}
        internal bool Throw{get;set;}
        internal HttpStatusCode Status{get;set;}=HttpStatusCode.OK;
        internal string? Body{get;set;}=RemoteId;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken ct)
        {
            // Counted before the body is read, so a call that later throws still counts as a post.
            Calls++;
            byte[] bytes=await request.Content!.ReadAsByteArrayAsync(ct);
            try
            {
                using JsonDocument document=JsonDocument.Parse(bytes);
                JsonElement root=document.RootElement;
                byte[] payload=root.GetProperty("product_document").GetBytesFromBase64();
                byte[] signature=root.GetProperty("signature").GetBytesFromBase64();
                try
                {
                    // Accepts only a POST to the fixed URL with exactly four properties, whose
                    // decoded values match what Create() builds: payload {} and 256 zero bytes.
                    ValidEnvelope=request.Method==HttpMethod.Post
                        &&request.RequestUri?.AbsoluteUri
                            =="https://markirovka.crpt.ru/api/v3/true-api/lk/documents/create?pg=lp"
                        &&root.EnumerateObject().Count()==4
                        &&root.GetProperty("document_format").GetString()=="MANUAL"
                        &&root.GetProperty("type").GetString()=="LK_RECEIPT"
                        &&payload.SequenceEqual("{}"u8.ToArray())&&signature.Length==256
                        &&signature.All(x=>x==0);
                }
                finally
                {
                    // The decoded copies and the raw body are zeroed once inspected, just as the
                    // production code zeroes its own copies.
                    CryptographicOperations.ZeroMemory(payload);
                    CryptographicOperations.ZeroMemory(signature);
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
            if(Throw)
            {
                // Thrown after the body has been consumed, to mimic a timeout where the server may
                // already have the document.
                throw new TaskCanceledException("untrusted detail");
            }
            return new HttpResponseMessage(Status)
            {
                RequestMessage=request,
                Content=new StringContent(Body ?? string.Empty,Encoding.UTF8,"application/json")
            };
        }
    }

    /// <summary>
    /// A fixed time keeps the token and session expiry, set one hour ahead, the same on every run.
    /// </summary>
    private sealed class Clock:TimeProvider
    {
        public override DateTimeOffset GetUtcNow()
        {
            return new DateTimeOffset(2026,9,9,0,0,0,TimeSpan.Zero);
        }
    }
}
