// Stand-in for what the VELRINIX backend and ЧЗ know of the certificates on the workstation's CryptoPro carrier:
// the certificate fixture of the CryptoPro plug-in stand-in (stubs/cadesplugin_api.js, read from that file, linked
// into this program's output), and the format of that stand-in's attached signatures.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JalvaRa.StandIn;

internal sealed record ChzOrganization(Guid TenantId, Guid LegalEntityId, string OrganisationInn);

internal sealed record ChzCertificate(string Sha256, DateTimeOffset ValidFrom, DateTimeOffset ValidTo, bool RequiresMchd);

internal sealed class ChzCertificateFixture
{
    private const string Start = "// --- certificate fixture (JSON) ---", End = "// --- end of certificate fixture ---";

    internal ChzCertificateFixture()
    {
        string script = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cadesplugin_api.js"));
        string block = script[(script.IndexOf(Start, StringComparison.Ordinal) + Start.Length)..script.IndexOf(End, StringComparison.Ordinal)];
        using JsonDocument fixture = JsonDocument.Parse(block[(block.IndexOf('=') + 1)..].Trim().TrimEnd(';'));
        Organization = fixture.RootElement.GetProperty("organization").Deserialize<ChzOrganization>(JsonSerializerOptions.Web)!;
        Certificates = fixture.RootElement.GetProperty("certificates").EnumerateArray().Select(certificate => new ChzCertificate(
            Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String(certificate.GetProperty("certificateBase64").GetString()!))),
            certificate.GetProperty("validFrom").GetDateTimeOffset(),
            certificate.GetProperty("validTo").GetDateTimeOffset(),
            certificate.GetProperty("requiresMchd").GetBoolean())).ToArray();
    }

    internal ChzOrganization Organization { get; }

    internal IReadOnlyList<ChzCertificate> Certificates { get; }

    // The fixture certificate whose attached signature covers exactly this text (UTF-8), or null.
    internal ChzCertificate? Signer(string? signatureBase64, string text)
    {
        try
        {
            using JsonDocument signed = JsonDocument.Parse(Convert.FromBase64String(signatureBase64 ?? ""));
            JsonElement root = signed.RootElement;
            if (root.GetProperty("format").GetString() != "jalvara-stand-in-cades-bes" ||
                !Convert.FromBase64String(root.GetProperty("content").GetString() ?? "").AsSpan().SequenceEqual(Encoding.UTF8.GetBytes(text)))
                return null;
            string? sha256 = root.GetProperty("certificateSha256").GetString();
            DateTimeOffset now = DateTimeOffset.UtcNow;
            return Certificates.FirstOrDefault(c => c.Sha256 == sha256 && c.ValidFrom <= now && now < c.ValidTo);
        }
        catch (Exception error) when (error is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }
}
