/*
 * Checks one marking code entirely locally against the bound session, under the state machine
 * lock, and sends nothing upstream. After confirming that the work item belongs to the bound
 * session and workstation, it runs independent checks: the code's structure, its embedded GTIN, a
 * digest comparison, and three self-checks of the True API contract helpers fed fixed sample data.
 * The first failed check, in a fixed order, decides the result code, while every check result is
 * also returned separately and the upstream request count is always 0.
 */
using System.Security.Cryptography;
using JalvaRa.Workstation.Agent.Contracts;

namespace JalvaRa.Workstation.Agent.Services;

internal sealed partial class AgentStateMachine
{
    // Checks one marking code locally against the bound mock session; nothing is sent upstream.
    internal ChzVerificationMockResponse ValidateMockVerification(MockVerificationWorkItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        lock (sync)
        {
            ValidateSchema(item.Schema, "velrinix.workstation-agent.chz.verification.mock.v1");
            RequireBoundSessionUnsafe(item.SessionId, item.TenantId);
            // Rejected when either id is empty, the workstation id fails the safety check, or the
            // policy pins a different workstation id under an ordinal comparison; a policy with no
            // workstation id accepts any safe id.
            if (item.VerificationId == Guid.Empty
                || item.LeaseToken == Guid.Empty
                || !IsSafeWorkstationId(item.WorkstationId)
                || (policy!.WorkstationId is not null
                    && !string.Equals(item.WorkstationId, policy.WorkstationId, StringComparison.Ordinal)))
            {
                throw new AgentStateException("VERIFICATION_WORK_ITEM_REJECTED", StatusCodes.Status403Forbidden);
            }

            var code = item.MarkingCode;
            // Structure means more than 18 bytes, a leading "01", and exactly two group
            // separators.
            var structural = code.Length > 18
                && code[0] == (byte)'0' && code[1] == (byte)'1'
                && CountGroupSeparators(code) == 2;
            // Only checked once the structure passes: the 14 bytes after "01", at indexes 2 to 15,
            // must equal an all-digit 14-character GTIN.
            var gtin = structural
                && item.Gtin.Length == 14
                && item.Gtin.All(char.IsAsciiDigit)
                && code[2..16].SequenceEqual(Encoding.ASCII.GetBytes(item.Gtin));
            var digest = SHA256.HashData(code);
            // The comparison takes the same time however many bytes match, returns false for a
            // length mismatch, and the computed digest is wiped afterwards.
            var digestConfirmed = CryptographicOperations.FixedTimeEquals(digest, item.ExpectedDigest);
            CryptographicOperations.ZeroMemory(digest);

            // Stays false when building the request throws TrueApiVerificationException; the built
            // request bytes are wiped after the separator count.
            var requestContract = false;
            try
            {
                var request = TrueApiVerificationContract.CreateSingleCodeRequest(code);
                requestContract = ContainsExactlyTwoEscapedGroupSeparators(request);
                CryptographicOperations.ZeroMemory(request);
            }
            catch (TrueApiVerificationException)
            {
            }

            var responseContract = TrueApiVerificationContract.ParseSingleCodeResponse(
                "{\"result\":true,\"quantity\":1}"u8, code).Outcome == TrueApiVerificationOutcome.Verified;
            var authenticationContract = TrueApiAuthenticationContract.ParseChallengeResponse(
                "{\"uuid\":\"00000000-0000-4000-8000-000000000000\",\"data\":\"mock-challenge\"}"u8).Data == "mock-challenge";

            // Priority order, for example: a code that passes the structure check but has the
            // wrong GTIN and the wrong digest reports MARKING_CODE_GTIN_MISMATCH, and the contract
            // checks matter only when the first three pass.
            var resultCode = !structural ? "MARKING_CODE_STRUCTURE_INVALID"
                : !gtin ? "MARKING_CODE_GTIN_MISMATCH"
                : !digestConfirmed ? "MARKING_CODE_DIGEST_MISMATCH"
                : requestContract && responseContract && authenticationContract ? "MOCK_VERIFICATION_CONFIRMED"
                : "TRUE_API_CONTRACT_MISMATCH";
            return new ChzVerificationMockResponse(
                "velrinix.workstation-agent.chz.verification.mock-result.v1",
                item.VerificationId,
                resultCode,
                "mock-only",
                structural,
                digestConfirmed,
                gtin,
                requestContract,
                responseContract,
                authenticationContract,
                0,
                policy.ProductionEnabled,
                false,
                false,
                false);
        }
    }
}
