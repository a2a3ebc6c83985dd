using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JalvaRa.Workstation.Agent.Services;

internal sealed partial class TrueApiDocumentSubmissionTransport
{
    private static readonly Uri CreateAddress=new(TrueApiVerificationTransportOptions.ProductionBaseAddress,"lk/documents/create?pg=lp");

    // One POST of the signed envelope, never repeated: every failure after sending is an observation, not a retry.
    internal async Task<DocumentSubmissionObservation> SubmitOnceAsync(TrueApiSessionVault vault,Guid sessionId,
        Guid tenantId,Guid legalEntityId,SingleUseDocumentSubmission submission,CancellationToken ct)
    {
        if(!enabled)
        {
            throw new InvalidOperationException("WITHDRAWAL_SUBMISSION_DISABLED");
        }
        if(submission.TenantId!=tenantId||submission.OwnerId!=legalEntityId||submission.SessionId!=sessionId)
        {
            throw new InvalidOperationException("WITHDRAWAL_SUBMISSION_SCOPE_MISMATCH");
        }
        byte[] token=vault.CopyTokenForDocument(sessionId,tenantId,legalEntityId,submission.SignerCertificateSha256);
        byte[]? envelope=null;
        try
        {
            envelope=submission.TakeOnce();
            using HttpRequestMessage request=new(HttpMethod.Post,CreateAddress);
            request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",Encoding.ASCII.GetString(token));
            request.Content=new ByteArrayContent(envelope);
            request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/json");
            using CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            try
            {
                using HttpResponseMessage response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,
                    timeout.Token);
                switch(response.StatusCode)
                {
                    case HttpStatusCode.OK or HttpStatusCode.Created when response.RequestMessage?.RequestUri==CreateAddress
                        &&response.Content.Headers.ContentLength is null or <=1024:
                        byte[] body=await response.Content.ReadAsByteArrayAsync(timeout.Token);
                        try
                        {
                            return body.Length<=1024 ? ParseIdentifier(body) : DocumentSubmissionObservation.Unknown;
                        }
                        finally
                        {
                            CryptographicOperations.ZeroMemory(body);
                        }
                    case HttpStatusCode.BadRequest:
                        return new DocumentSubmissionObservation(null,"WITHDRAWAL_CHZ_REJECTED_INVALID");
                    case HttpStatusCode.Unauthorized:
                        vault.ClearIfMatches(sessionId);
                        return new DocumentSubmissionObservation(null,"WITHDRAWAL_CHZ_AUTH_REQUIRED");
                    case HttpStatusCode.Forbidden:
                        return new DocumentSubmissionObservation(null,"WITHDRAWAL_CHZ_ACCESS_DENIED");
                    case HttpStatusCode.TooManyRequests:
                        return new DocumentSubmissionObservation(null,"WITHDRAWAL_CHZ_RATE_LIMITED");
                    default:
                        return DocumentSubmissionObservation.Unknown;
                }
            }
            catch(Exception error) when(error is HttpRequestException or OperationCanceledException)
            {
                return DocumentSubmissionObservation.Unknown;
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(token);
            if(envelope is not null)
            {
                CryptographicOperations.ZeroMemory(envelope);
            }
        }
    }
}
