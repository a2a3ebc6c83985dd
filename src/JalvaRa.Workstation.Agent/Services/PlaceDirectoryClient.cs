/*
 * Produces the list of places for the currently authorised legal entity from a directory document
 * read through the session vault. Context and PlacesAsync both obtain a transport identity from
 * the pairing client and an authority check from the vault, and fail with
 * WITHDRAWAL_CHZ_AUTH_REQUIRED when there is no authority. PlacesAsync runs one call at a time and
 * reads the document with the binding's tenant, entity, inn and certificate values. It enforces
 * size limits and keeps only entries whose inn, product group, address, fiasId and kpp pass its
 * checks. The raw document bytes are zeroed once the results are built.
 */
using System.Text.Json;
using System.Security.Cryptography;

namespace JalvaRa.Workstation.Agent.Services;

internal sealed class PlaceDirectoryClient : IDisposable
{
    private readonly DevicePairingClient pairing;
    private readonly TrueApiSessionVault vault;
    private readonly TrueApiDocumentReadbackTransport readback;
    private readonly SemaphoreSlim gate;

    public PlaceDirectoryClient(
        DevicePairingClient pairing,
        TrueApiSessionVault vault,
        TrueApiDocumentReadbackTransport readback)
    {
        this.pairing = pairing;
        this.vault = vault;
        this.readback = readback;
        gate = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Returns only the legal entity id, after RequireFreshAuthority has been given the authority's
    /// session id.
    /// </summary>
    internal object Context()
    {
        using var _ = pairing.ReadTransportIdentity();
        var authority = vault.GetAuthorityCheck()
            ?? throw new AgentStateException("WITHDRAWAL_CHZ_AUTH_REQUIRED", 409, false, false);
        vault.RequireFreshAuthority(authority.SessionId);
        return new { legalEntityId = authority.Proof.Binding.LegalEntityId };
    }

    internal async Task<object> PlacesAsync(CancellationToken ct = default)
    {
        // A zero timeout makes a second concurrent call fail at once with WITHDRAWAL_BUSY instead
        // of queueing; the release in the outer finally covers every exit after this point.
        if (!await gate.WaitAsync(0, ct))
        {
            throw new AgentStateException("WITHDRAWAL_BUSY", 409, false, false);
        }

        try
        {
            using var _ = pairing.ReadTransportIdentity();
            var authority = vault.GetAuthorityCheck()
                ?? throw new AgentStateException("WITHDRAWAL_CHZ_AUTH_REQUIRED", 409, false, false);
            var binding = authority.Proof.Binding;
            using SensitiveDocumentReadback document = await readback.ReadModDirectoryAsync(
                vault,
                authority.SessionId,
                binding.TenantId,
                binding.LegalEntityId,
                binding.OrganisationInn,
                binding.CertificateSha256,
                ct);
            // The copy gives the method an array it can zero in its own finally, after the
            // JsonDocument built from it has been disposed.
            var documentBytes = document.ForTrustedProcessing().ToArray();
            try
            {
                using var json = JsonDocument.Parse(documentBytes);
                var root = json.RootElement;
                // Only a single complete page is accepted: nextPage must be the literal false, and
                // more than 1000 total or listed entries fails the whole call with
                // WITHDRAWAL_MOD_DIRECTORY_LIMIT. A missing nextPage, total or result property
                // instead makes GetProperty throw KeyNotFoundException.
                if (root.GetProperty("nextPage").ValueKind != JsonValueKind.False ||
                    root.GetProperty("total").GetInt32() > 1_000 ||
                    root.GetProperty("result").GetArrayLength() > 1_000)
                {
                    throw new AgentStateException(
                        "WITHDRAWAL_MOD_DIRECTORY_LIMIT", 409, false, false);
                }
                var results = new List<object>();
                foreach (var item in root.GetProperty("result").EnumerateArray())
                {
                    // Entries that fail a check are skipped silently. A missing inn or
                    // productGroups property, a productGroups that is not an array, or an inn that
                    // is neither string nor null throws and fails the whole call.
                    if (item.GetProperty("inn").GetString() != binding.OrganisationInn
                        || !item.GetProperty("productGroups").EnumerateArray()
                            .Any(value => value.ValueKind == JsonValueKind.String && value.ValueEquals("lp"))
                        || !item.TryGetProperty("address", out var addressElement)
                        || addressElement.ValueKind != JsonValueKind.String)
                    {
                        continue;
                    }
                    var address = addressElement.GetString();
                    if (address is null || address.Length is <= 0 or > 1_024 || address.Any(char.IsControl)
                        || !item.TryGetProperty("fiasId", out var fiasElement)
                        || fiasElement.ValueKind != JsonValueKind.String
                        || !fiasElement.TryGetGuid(out var fiasId) || fiasId == Guid.Empty)
                    {
                        continue;
                    }

                    var kpp = item.TryGetProperty("kpp", out var kppElement)
                        && kppElement.ValueKind == JsonValueKind.String
                            ? kppElement.GetString()
                            : null;
                    // The kpp rule depends on the inn length. With a 10-char inn the entry needs a
                    // kpp of exactly nine ASCII digits, so "12345678" is skipped; with a 12-char
                    // inn any string kpp skips the entry; other lengths leave kpp unchecked. A kpp
                    // that is not a string counts as absent.
                    if (binding.OrganisationInn.Length == 10
                        && (kpp is null || kpp.Length != 9 || !kpp.All(char.IsAsciiDigit)))
                    {
                        continue;
                    }
                    if (binding.OrganisationInn.Length == 12 && kpp is not null)
                    {
                        continue;
                    }

                    // Each kept entry carries only address, fiasId and kpp. The strings are
                    // separate objects, so zeroing the document bytes later leaves them intact.
                    results.Add(new
                    {
                        address,
                        fiasId,
                        kpp
                    });
                }
                return new
                {
                    legalEntityId = binding.LegalEntityId,
                    results
                };
            }
            finally
            {
                CryptographicOperations.ZeroMemory(documentBytes);
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Disposes only the readback transport and the gate; the pairing client and vault passed in
    /// are not disposed here.
    /// </summary>
    public void Dispose()
    {
        readback.Dispose();
        gate.Dispose();
    }
}
