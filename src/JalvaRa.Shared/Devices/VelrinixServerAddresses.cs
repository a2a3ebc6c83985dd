/*
 * Holds the fixed server addresses, portal origins and frame-ancestor list, and checks whether a
 * configured server address is acceptable. A Uri passes only with https, the root path, no query,
 * fragment or user info, the default port and a host equal to an allowed host. The string overload
 * also requires the text to equal its parsed canonical form. The migrate helpers swap only the
 * exact retired string for the primary address, either in memory or inside a small JSON settings
 * file.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;

namespace JalvaRa.Shared.Devices;

// The primary address is the only default. The retired origin is migrated
// offline to the primary address.
public static class VelrinixServerAddresses
{
    public static readonly Uri Primary = new("https://primary.server.example/", UriKind.Absolute);
    /// <summary>
    /// The retired host remains in this list, so an address not yet migrated still passes
    /// IsAllowed.
    /// </summary>
    public static readonly IReadOnlyList<Uri> Allowed = new[]
    {
        Primary,
        new Uri("https://legacy.server.example/", UriKind.Absolute)
    }.ToImmutableArray();

    public const string Retired = "https://legacy.server.example/";
    public static IReadOnlyList<string> Origins { get; } = new[]
    {
        "https://portal-a.example",
        "https://portal-b.example"
    }.ToImmutableArray();
    public static string FrameAncestors { get; } = string.Join(' ', Origins);

    /// <summary>
    /// Host comparison is ordinal, which relies on Uri normalising the host to lower case; an
    /// explicit ":443" still counts as the default port.
    /// </summary>
    public static bool IsAllowed(Uri address) =>
        address is { IsAbsoluteUri: true, Scheme: "https", AbsolutePath: "/" } &&
        string.IsNullOrEmpty(address.Query) && string.IsNullOrEmpty(address.Fragment) &&
        string.IsNullOrEmpty(address.UserInfo) && address.IsDefaultPort &&
        Allowed.Any(a => string.Equals(a.Host, address.Host, StringComparison.Ordinal));

    public static bool IsAllowed(string? address) =>
        address is not null && Uri.TryCreate(address, UriKind.Absolute, out var parsed) &&
        IsAllowed(parsed) && string.Equals(address, parsed.AbsoluteUri, StringComparison.Ordinal);

    /// <summary>
    /// Any value other than the exact retired string, including null, is returned unchanged.
    /// </summary>
    public static string? Migrate(string? address) =>
        string.Equals(address, Retired, StringComparison.Ordinal) ? Primary.AbsoluteUri : address;

    public static Uri Migrate(Uri address) =>
        string.Equals(address.AbsoluteUri, Retired, StringComparison.Ordinal) ? Primary : address;

    // Only the retired top-level value is edited and replaced atomically; all
    // other fields remain.
    public static bool MigrateSettingsFile(string path)
    {
        var temporary = path + ".ffm-migrate";
        try
        {
            var file = new FileInfo(path);
            // Refuses missing, empty or over-16 KiB files and symbolic links or other reparse
            // points, so the file is never followed to another location.
            if (!file.Exists || file.Length is <= 0 or > 16 * 1024 || file.LinkTarget is not null ||
                file.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
            if (JsonNode.Parse(File.ReadAllBytes(path)) is not JsonObject root ||
                root["serverUrl"] is not JsonValue value || !value.TryGetValue<string>(out var url) ||
                !string.Equals(url, Retired, StringComparison.Ordinal)) return false;
            root["serverUrl"] = Primary.AbsoluteUri;
            File.WriteAllText(temporary, root.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }), new UTF8Encoding(false));
            // The new content is written to a sibling temporary file first and then swapped in;
            // passing null for the backup keeps no copy of the old file.
            File.Replace(temporary, path, null, true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or
            InvalidOperationException or PlatformNotSupportedException)
        {
            // Removes a temporary file left by a failed write or replace; a failure to clean up is
            // ignored, and the method still returns false.
            try { File.Delete(temporary); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }
}
