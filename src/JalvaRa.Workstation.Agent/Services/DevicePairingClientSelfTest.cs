/*
 * Runs a self-test of the device pairing client against an in-memory HTTP handler, with no real
 * server. RunAsync builds several DevicePairingClient instances in turn, on the same or separate
 * state directories, and all share one Scripted handler. The handler's counters and settings carry
 * over between those clients, so each check depends on the calls made before it. Any failed check
 * throws through Require, and `requests` counts the check groups that passed.
 * ServerAddressMigrationChecks covers the address and settings-file migration, and a Windows-only
 * block checks that a second provider can read keys stored with DPAPI.
 */
using Microsoft.AspNetCore.DataProtection;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using JalvaRa.Shared.Devices;

namespace JalvaRa.Workstation.Agent.Services;

/// <summary>
/// Static entry point for the pairing self-test, returning an anonymous summary object.
/// </summary>
internal static class DevicePairingClientSelfTest
{
    /// <summary>
    /// Runs the checks in a fixed order and returns a summary; any failure throws
    /// InvalidOperationException instead of returning.
    /// </summary>
    internal static async Task<object> RunAsync()
    {
        string source = Directory.GetCurrentDirectory();
        // The test must start from the directory that holds JalvaRa.slnx, because its scratch
        // state is written under that directory's .tmp folder.
        if (!File.Exists(Path.Combine(source, "JalvaRa.slnx")))
        {
            throw new InvalidOperationException("PAIRING_SELF_TEST_WORKSPACE_REQUIRED");
        }
        // A new GUID suffix gives each run its own state directory, so earlier runs never affect
        // the file-count check further down; this path is returned in the result.
        string directory = Path.Combine(source, ".tmp", "device-pairing-client-" + Guid.NewGuid().ToString("N"));
        // Ephemeral keys exist only in memory, so state written under this protector can be read
        // back only through this provider in this process.
        IDataProtector protector = new EphemeralDataProtectionProvider()
            .CreateProtector("synthetic-only");
        // One handler serves every client below, so Starts, Polls and Statuses keep growing across
        // clients, and later checks compare against saved snapshots.
        Scripted scripted = new();
        int requests = 0;
        Require(AgentStateMachine.RunMultipleOrganizationsSelfTest());
        requests++;
        // The legacy host must be allowed, but a longer host that merely begins with the legacy
        // name must not be.
        Require(VelrinixServerAddresses.Primary.AbsoluteUri == "https://primary.server.example/" &&
            VelrinixServerAddresses.IsAllowed("https://legacy.server.example/") &&
            !VelrinixServerAddresses.IsAllowed("https://legacy.server.example.attacker.example/"));
        requests++;
        // The migration checks use a sibling directory with an "-address" suffix and add their own
        // passed-check count.
        requests += ServerAddressMigrationChecks(directory + "-address");
        // Passing false to HttpClient keeps Scripted alive when this client is disposed, so the
        // next client can reuse it.
        using (DevicePairingClient client = new(true, directory, protector,
            new HttpClient(scripted, false) { BaseAddress = new Uri("https://primary.server.example/") }))
        {
            DevicePairingClient.PairingView idle = await client.StateAsync();
            Require(idle.State == "idle");
            requests++;
            // Scripted answers a start with the fixed code "001 002 003" and, at this point,
            // records the default capabilities value 3.
            DevicePairingClient.PairingView pending = await client.StartAsync("Synthetic workstation");
            Require(pending.State == "pending" && pending.Code == "001 002 003" && scripted.Starts == 1 && scripted.Capabilities == 3);
            requests++;
            // A second start while a request is pending must return the same code without sending
            // a second start request.
            DevicePairingClient.PairingView samePending = await client.StartAsync("Synthetic workstation");
            Require(samePending.Code == pending.Code && scripted.Starts == 1);
            requests++;
            // Approved defaults to 3, and the client must report that as DefectSignature together
            // with InventoryPrint.
            DevicePairingClient.PairingView connected = await client.PollAsync();
            Require(connected.State == "connected" &&
                connected.Capabilities == (DeviceCapabilities.DefectSignature |
                DeviceCapabilities.InventoryPrint) && scripted.Polls == 1);
            requests++;
            // The token is nullable and is disposed in the finally below; the later checks assume
            // it is present.
            PairedDeviceToken? token = client.ReadTransportIdentity();
            try
            {
                Guid organization = Guid.NewGuid();
                bool rejected = false;
                try
                {
                    // A random organization GUID cannot match the paired token, so signalling with
                    // it must throw the mismatch code.
                    PrintQueueWakeup.Signal(client, organization);
                }
                catch (AgentStateException exception) when (
                    exception.Code == "WORKPLACE_ORGANIZATION_MISMATCH")
                {
                    rejected = true;
                }
                Require(rejected);
                requests++;
                // The wake signal checks run only on Windows; a signal for the token's own
                // organization must reach a waiter keyed by the device id.
                if (OperatingSystem.IsWindows())
                {
                    using PairedPrintWakeSignal matching =
                        new(token!.DeviceId);
                    PrintQueueWakeup.Signal(client, token.OrganizationId);
                    Require(await matching.WaitAsync(TimeSpan.FromSeconds(1)));
                    requests++;
                    // The test expects a second signal sent at once not to be seen within 5 ms.
                    PrintQueueWakeup.Signal(client, token.OrganizationId);
                    Require(!await matching.WaitAsync(
                        TimeSpan.FromMilliseconds(5)));
                    requests++;
                }
                requests += await WithdrawalSubmissionClientSelfTest
                    .RunAsync(client);
                // Reading the stored state with the same protector must give a token whose
                // encoding matches the live token exactly.
                PairedDeviceToken protectedToken = ProtectedPairedDeviceReader.Read(directory, protector);
                try
                {
                    Require(protectedToken.Encode() == token!.Encode());
                    requests++;
                }
                finally { protectedToken.Dispose(); }
                bool wrongIdentity = false;
                // A protector from a different ephemeral provider cannot unprotect the state, so
                // reading must throw CryptographicException.
                try
                {
                    using PairedDeviceToken wrong = ProtectedPairedDeviceReader.Read(directory,
                        new EphemeralDataProtectionProvider().CreateProtector("other"));
                }
                catch (CryptographicException)
                {
                    wrongIdentity = true;
                }
                Require(wrongIdentity);
                requests++;
                // The encoding must round-trip: the parsed token has the same ids and policy key
                // bytes.
                Require(PairedDeviceToken.TryParse(token!.Encode(), out PairedDeviceToken? canonical));
                using (canonical)
                {
                    Require(canonical!.DeviceId == token.DeviceId &&
                        canonical.OrganizationId == token.OrganizationId &&
                        canonical.WorkstationId == token.WorkstationId &&
                        canonical.PolicyKey().SequenceEqual(token.PolicyKey()));
                    requests++;
                }
                // Parsing is strict, so a trailing space, an upper-cased copy or a bare legacy
                // string are all rejected.
                Require(!PairedDeviceToken.TryParse(token.Encode() + " ", out _) &&
                    !PairedDeviceToken.TryParse(token.Encode().ToUpperInvariant(), out _) &&
                    !PairedDeviceToken.TryParse("legacy-device-token", out _));
                requests++;
                // Once connected, polling must answer from local state, so Polls stays at 1.
                DevicePairingClient.PairingView paired = await client.PollAsync();
                Require(paired.State == "connected" && scripted.Polls == 1);
                requests++;
            }
            finally { token?.Dispose(); }
        }
        // Simulate the next signal run building a new pairing client for the same local state.
        // Trust has already been stored; this must be observable without a fresh enrollment.
        using (DevicePairingClient client = new(true, directory, protector,
            new HttpClient(scripted, false) { BaseAddress = new Uri("https://primary.server.example/") }))
        {
            // A fresh client over the same directory must restore the connected state without a
            // new start and without keeping the pairing code.
            DevicePairingClient.PairingView restored = await client.StateAsync();
            Require(restored.State == "connected" && restored.Code == null && scripted.Starts == 1);
            requests++;
        }
        string[] files = Directory.GetFiles(directory, "state-*.bin");
        // Exactly three state-*.bin files are expected, and none may hold the pairing code as
        // readable UTF-8 text.
        Require(files.Length == 3 &&
            files
                .All(file => !Encoding.UTF8.GetString(File.ReadAllBytes(file))
                    .Contains("001 002 003", StringComparison.Ordinal)));
        requests++;
        // A client built with false for its first argument must report "disabled" and must not
        // create its state directory.
        using (DevicePairingClient client = new(false, Path.Combine(directory, "disabled"), protector,
            new HttpClient(scripted, false)))
        {
            DevicePairingClient.PairingView disabled = await client.StateAsync();
            Require(disabled.State == "disabled" && !Directory.Exists(Path.Combine(directory, "disabled")));
            requests++;
        }
        using (DevicePairingClient client = new(true, Path.Combine(directory, "combined"), protector,
            new HttpClient(scripted, false) { BaseAddress = new Uri("https://primary.server.example/") }))
        {
            DevicePairingClient.PairingView combinedCapability = await client.StartAsync(
                "Synthetic signature and print");
            Require(combinedCapability.State == "pending" &&
                scripted.Capabilities == 3);
            requests++;
            int beforeInvalid = scripted.Starts;
            bool rejectedCapability = false;
            try
            {
                // Capabilities value 7 must be rejected before any request goes out, which is why
                // Starts has to equal the saved beforeInvalid.
                await client.StartAsync("Synthetic invalid", default, (DeviceCapabilities)7);
            }
            catch (InvalidOperationException)
            {
                rejectedCapability = true;
            }
            Require(rejectedCapability && scripted.Starts == beforeInvalid);
            requests++;
        }
        // Scripted now approves value 2, and the test expects the client to report exactly
        // DefectSignature, both from the poll and from the stored state.
        scripted.Approved = 2;
        using (DevicePairingClient client = new(true, Path.Combine(directory, "signature"), protector,
            new HttpClient(scripted, false) { BaseAddress = new Uri("https://primary.server.example/") }))
        {
            await client.StartAsync("Synthetic signature");
            DevicePairingClient.PairingView signature = await client.PollAsync();
            Require(signature.Capabilities == DeviceCapabilities.DefectSignature);
            requests++;
            DevicePairingClient.PairingView signatureState = await client.StateAsync();
            Require(signatureState.Capabilities == DeviceCapabilities.DefectSignature);
            requests++;
        }
        // Value 1 is expected to map to InventoryPrint alone.
        scripted.Approved = 1;
        using (DevicePairingClient client = new(true, Path.Combine(directory, "print-only"), protector,
            new HttpClient(scripted, false) { BaseAddress = new Uri("https://primary.server.example/") }))
        {
            await client.StartAsync("Synthetic employee self-service");
            DevicePairingClient.PairingView employee = await client.PollAsync();
            Require(employee.Capabilities == DeviceCapabilities.InventoryPrint);
            requests++;
            DevicePairingClient.PairingView employeeState = await client.StateAsync();
            Require(employeeState.Capabilities == DeviceCapabilities.InventoryPrint);
            requests++;
        }
        // With one pending reply queued and polls spaced 300 ms apart, the first background poll
        // gets "pending" and the next poll is held back until the spacing has passed.
        scripted.PendingPolls = 1;
        string background = Path.Combine(directory, "background");
        using (DevicePairingClient client = new(true, background, protector,
            new HttpClient(scripted, false) { BaseAddress = new Uri("https://primary.server.example/") })
        { PollSpacing = TimeSpan.FromMilliseconds(300) })
        {
            int beforeIdle = scripted.Polls;
            int beforeTimerStatus = scripted.Statuses;
            // With no request started, PollIfPendingAsync must return false and send nothing.
            Require(!await client.PollIfPendingAsync() && scripted.Polls == beforeIdle);
            requests++;
            await client.StartAsync("Synthetic cabinet pairing");
            // The first background poll right after the start is sent: Polls rises by one,
            // Scripted uses up its pending reply, and the call returns false.
            Require(!await client.PollIfPendingAsync() &&
                    scripted.Polls == beforeIdle + 1);
            requests++;
            // Inside the 300 ms spacing, neither PollIfPendingAsync nor PollAsync may reach the
            // server, and PollAsync still reports "pending".
            Require(!await client.PollIfPendingAsync() &&
                    (await client.PollAsync()).State == "pending" &&
                    scripted.Polls == beforeIdle + 1);
            requests++;
            // Waiting 400 ms is longer than the 300 ms spacing, so the next background poll is
            // sent, gets "connected" and returns true.
            await Task.Delay(400);
            Require(await client.PollIfPendingAsync() &&
                scripted.Polls == beforeIdle + 2 &&
                (await client.StateAsync()).Capabilities == DeviceCapabilities.InventoryPrint);
            requests++;
            beforeTimerStatus = scripted.Statuses;
            // Once connected, background polling must send neither a poll nor a status request.
            Require(!await client.PollIfPendingAsync() &&
                    scripted.Polls == beforeIdle + 2 &&
                    scripted.Statuses == beforeTimerStatus);
            requests++;
        }
        // A new client over the connected background directory must also skip all network traffic
        // when asked to poll in the background.
        using (DevicePairingClient client = new(true, background, protector,
            new HttpClient(scripted, false) { BaseAddress = new Uri("https://primary.server.example/") }))
        {
            int beforeIdle = scripted.Polls;
            int beforeTimerStatus = scripted.Statuses;
            Require(!await client.PollIfPendingAsync() &&
                    scripted.Polls == beforeIdle &&
                    scripted.Statuses == beforeTimerStatus);
            requests++;
        }
        string settings = Path.Combine(directory, "paired-settings.json");
        await File.WriteAllTextAsync(settings, "{}");
        // Both calls must return false: one with argument 2 and a settings file that does not
        // exist, one with argument 1 and an existing "{}" file.
        Require(!PairedPrintConfigurationLauncher.OpenAfterConnection(
                2, Path.Combine(directory, "absent-settings.json")) &&
            !PairedPrintConfigurationLauncher.OpenAfterConnection(1, settings));
        requests++;
        if (OperatingSystem.IsWindows())
        {
            DirectoryInfo keyDirectory = new(Path.Combine(directory, "dpapi-keys"));
            // The writer and reader providers share one key directory and one configuration, so
            // the reader can only decrypt if it loads the key the writer stored.
            IDataProtectionProvider writer = DataProtectionProvider.Create(
                keyDirectory, ConfigureWindowsProtection);
            byte[] wrapped = writer.CreateProtector("test").Protect([1, 2, 3]);
            IDataProtectionProvider reader = DataProtectionProvider.Create(
                keyDirectory, ConfigureWindowsProtection);
            Require(reader.CreateProtector("test").Unprotect(wrapped).SequenceEqual(new byte[] { 1, 2, 3 }));
            requests++;
            // Every stored key XML must contain an encryptedSecret element, which shows the key
            // material was wrapped with DPAPI rather than stored in the clear.
            Require(keyDirectory.EnumerateFiles("*.xml").Any() &&
                keyDirectory.EnumerateFiles("*.xml").All(
                    file => File.ReadAllText(file.FullName)
                        .Contains("encryptedSecret", StringComparison.Ordinal)));
            requests++;
        }
        // The shared handler is disposed only here, because every client was created with
        // disposeHandler set to false.
        scripted.Dispose();
        // failures is always 0 here, since any failed check throws before this point.
        return new
        {
            success = true,
            requests,
            failures = 0,
            productionAccessed = false,
            syntheticOnly = true,
            directory
        };
    }

    /// <summary>
    /// Checks address migration and settings-file rewriting in the given directory and returns how
    /// many checks passed.
    /// </summary>
    private static int ServerAddressMigrationChecks(string directory)
    {
        int requests = 0;
        Directory.CreateDirectory(directory);
        // Migration maps only the exact legacy URL with its trailing slash; the form without the
        // slash and unknown hosts stay as they are, and null stays null.
        Require(VelrinixServerAddresses.Migrate("https://legacy.server.example/") ==
            "https://primary.server.example/" &&
            VelrinixServerAddresses.Migrate("https://primary.server.example/") ==
            "https://primary.server.example/" &&
            VelrinixServerAddresses.Migrate("https://legacy.server.example") ==
            "https://legacy.server.example" &&
            VelrinixServerAddresses.Migrate("https://example.invalid/") ==
            "https://example.invalid/" &&
            VelrinixServerAddresses.Migrate((string?)null) is null &&
            VelrinixServerAddresses.Migrate(
                new Uri("https://legacy.server.example/")).AbsoluteUri ==
            "https://primary.server.example/");
        requests++;
        string settings = Path.Combine(directory, "agent-settings.json");
        // The seed file is written without a BOM and includes a non-ASCII workstation id, to show
        // that rewriting keeps other values and their encoding.
        File.WriteAllText(settings,
            "{\"schema\":\"synthetic\",\"workstationId\":\"склад-1\"," +
            "\"serverUrl\":\"https://legacy.server.example/\",\"port\":28765," +
            "\"verificationWorkerEnabled\":true}",
            new UTF8Encoding(false));
        Require(VelrinixServerAddresses.MigrateSettingsFile(settings));
        requests++;
        using (JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(settings)))
        {
            JsonElement root = document.RootElement;
            // Only serverUrl may change: all five properties must still be there with their
            // original values.
            Require(root.GetProperty("serverUrl").GetString() ==
                "https://primary.server.example/" &&
                root.GetProperty("workstationId").GetString() == "склад-1" &&
                root.GetProperty("schema").GetString() == "synthetic" &&
                root.GetProperty("port").GetInt32() == 28765 &&
                root.GetProperty("verificationWorkerEnabled").GetBoolean() &&
                root.EnumerateObject().Count() == 5);
            requests++;
        }
        // A second migration has nothing to change, so it returns false, and no file with the
        // .ffm-migrate suffix may be left behind.
        Require(!VelrinixServerAddresses.MigrateSettingsFile(settings) &&
            !File.Exists(settings + ".ffm-migrate"));
        requests++;
        // Each of these inputs (unknown host, legacy URL without a slash, no serverUrl, invalid
        // JSON, an array root) must return false and leave the file byte-for-byte unchanged.
        foreach (string invalid in new[]
        {
            "{\"serverUrl\":\"https://example.invalid/\"}",
            "{\"serverUrl\":\"https://legacy.server.example\"}",
            "{\"other\":1}", "not json", "[]"
        })
        {
            File.WriteAllText(settings, invalid, new UTF8Encoding(false));
            Require(!VelrinixServerAddresses.MigrateSettingsFile(settings) &&
                File.ReadAllText(settings) == invalid);
            requests++;
        }
        // A missing file must return false rather than throw.
        Require(!VelrinixServerAddresses.MigrateSettingsFile(
            Path.Combine(directory, "missing.json")));
        requests++;
        File.Delete(settings);
        return requests;
    }

    /// <summary>
    /// Every check throws the same code, so a failure does not say which condition was false.
    /// </summary>
    private static void Require(bool condition)
    {
        if (!condition)
        {
            throw new InvalidOperationException("PAIRING_SELF_TEST_FAILED");
        }
    }

    /// <summary>
    /// Configures Windows data protection with a fixed application name, so both providers can read
    /// each other's payloads, and protects keys at rest with DPAPI.
    /// </summary>
    private static void ConfigureWindowsProtection(IDataProtectionBuilder options)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new InvalidOperationException("WINDOWS_TEST_ONLY");
        }
        options.SetApplicationName("Synthetic.DevicePairing").ProtectKeysWithDpapi();
    }

    /// <summary>
    /// Fake server that checks each request and answers start, status and poll calls from fields
    /// the test can change.
    /// </summary>
    private sealed class Scripted : HttpMessageHandler
    {
        private readonly Guid requestId = Guid.NewGuid();
        private readonly Guid organization = Guid.NewGuid();
        /// <summary>
        /// Set by each start request; a poll sent before any start would fail the hash check.
        /// </summary>
        private string expectedProofHash = null!;
        internal int Approved { get; set; } = 3;
        internal int Starts { get; private set; }
        internal int Polls { get; private set; }
        internal int Capabilities { get; private set; }
        /// <summary>
        /// Number of polls still to answer with "pending" before the handler replies "connected".
        /// </summary>
        internal int PendingPolls { get; set; }
        internal int Statuses { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken token)
        {
            // Every request must go to the primary host over https, carry no Authorization header,
            // and have the marker header set to exactly one value, "1".
            Require(request.RequestUri?.Host == "primary.server.example" &&
                request.RequestUri.Scheme == "https" &&
                request.Headers.Authorization == null &&
                request.Headers.TryGetValues("X-VELRINIX-Request", out var marker) &&
                marker.Single() == "1");
            string body = await request.Content!.ReadAsStringAsync(token);
            using JsonDocument document = JsonDocument.Parse(body);
            object payload;
            if (request.RequestUri.AbsolutePath == "/api/v1/devices/pairing/start")
            {
                Starts++;
                Capabilities = document.RootElement.GetProperty("capabilities").GetInt32();
                expectedProofHash = document.RootElement.GetProperty("proofHash").GetString()!;
                // The client must send different values for proofHash and credentialHash.
                Require(expectedProofHash != document.RootElement.GetProperty("credentialHash").GetString());
                payload = new
                {
                    requestId,
                    code = "001 002 003",
                    expiresAt = DateTimeOffset.UtcNow.AddMinutes(9)
                };
            }
            else if (request.RequestUri.AbsolutePath == "/api/v1/devices/status")
            {
                Statuses++;
                payload = new
                {
                    state = "connected",
                    requestId,
                    organizationId = organization,
                    capabilities = Approved
                };
            }
            else
            {
                Require(request.RequestUri.AbsolutePath == "/api/v1/devices/pairing/poll");
                Polls++;
                byte[] proof = Convert.FromBase64String(document.RootElement.GetProperty("proof").GetString()!);
                // The proof sent with a poll must hash with SHA-256 to the proofHash from the last
                // start, and the buffer is cleared after the check.
                Require(Convert.ToBase64String(SHA256.HashData(proof)) == expectedProofHash);
                CryptographicOperations.ZeroMemory(proof);
                if (PendingPolls > 0)
                {
                    PendingPolls--;
                    payload = new { state = "pending" };
                }
                else
                {
                    payload = new
                    {
                        state = "connected",
                        requestId,
                        organizationId = organization,
                        capabilities = Approved
                    };
                }
            }
            // Every route answers 200 with a JSON body; differences between routes appear only in
            // that payload.
            return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(JsonSerializer.Serialize(payload),
                        Encoding.UTF8, "application/json")
                };
        }
    }
}
