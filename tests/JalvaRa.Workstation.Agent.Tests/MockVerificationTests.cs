/*
 * Checks the agent's mock verification endpoint inside a mock session started through
 * LocalSessionApiTests. A marking code sent with its own SHA-256 digest is confirmed without any
 * upstream request, and the same code with a digest that does not match is refused.
 */
using System.Security.Cryptography;
using System.Text;

namespace JalvaRa.Workstation.Agent.Tests;

public sealed class MockVerificationTests
{
    /// <summary>
    /// Each call gets fresh verificationId and leaseToken values; the code and its digest are sent
    /// as Base64 of the raw bytes.
    /// </summary>
    private static object Item(string sessionId, byte[] code, byte[] digest) => new
    {
        schema = "velrinix.workstation-agent.chz.verification.mock.v1",
        sessionId,
        tenantId = LocalSessionApiTests.TenantId,
        verificationId = Guid.NewGuid(),
        leaseToken = Guid.NewGuid(),
        workstationId = "warehouse-1",
        externalOrderId = "1001",
        gtin = "04601234567893",
        markingCodeSha256Base64 = Convert.ToBase64String(digest),
        markingCodeBase64 = Convert.ToBase64String(code),
    };

    [Fact]
    public async Task AGoodCodeIsConfirmedAndAWrongDigestIsNot()
    {
        await using var agent = await AgentProcess.StartAsync();
        var sessionId = await LocalSessionApiTests.StartMockSessionAsync(agent);
        // 85 bytes: (01) GTIN, (21) serial, GS, (91) key, GS, (92) crypto tail.
        var code = Encoding.ASCII.GetBytes("0104601234567893" + "21ABCDEFGHIJKLM" + "\u001d91EE10" + "\u001d92" + new string('A', 44));

        var good = await agent.PostAsync("/v1/chz/verification/mock/validate", Item(sessionId, code, SHA256.HashData(code)));
        Assert.Equal("MOCK_VERIFICATION_CONFIRMED", (string?)good.Body!["resultCode"]);
        Assert.True((bool)good.Body["trueApiRequestContractConfirmed"]!);
        Assert.Equal(0, (int)good.Body["upstreamRequestsSent"]!);

        // 32 bytes is the size of a SHA-256 digest, so only the content differs from the good
        // request.
        var wrong = await agent.PostAsync("/v1/chz/verification/mock/validate", Item(sessionId, code, new byte[32]));
        Assert.Equal("MARKING_CODE_DIGEST_MISMATCH", (string?)wrong.Body!["resultCode"]);
        Assert.False((bool)wrong.Body["digestConfirmed"]!);
    }
}
