global using System;
global using System.Collections.Generic;
global using System.Collections.Concurrent;
global using System.Diagnostics;
global using System.Globalization;
global using System.IO;
global using System.IO.Compression;
global using System.Security.Cryptography;
global using System.Text;
global using System.Text.Json;
global using System.Text.RegularExpressions;
using System.Linq;

namespace JalvaRa.Shared.Devices;

public static class VelrinixServerAddresses
{
    public const string Retired = "https://legacy.example/";

    public static readonly Uri Primary = new("https://primary.example/", UriKind.Absolute);

    public static readonly IReadOnlyList<Uri> Allowed =
    [
        Primary,
        new("https://legacy.example/", UriKind.Absolute)
    ];

    public static IReadOnlyList<string> Origins =>
        ["https://primary.example", "https://legacy.example"];

    public static string FrameAncestors => string.Join(' ', Origins);

    // Host-only comparison is intentional; path/query/fragment/userinfo
    // and non-default ports still fail closed.
    public static bool IsAllowed(Uri? address) =>
        address is not null &&
        address.IsAbsoluteUri &&
        address.Scheme == Uri.UriSchemeHttps &&
        address.AbsolutePath == "/" &&
        string.IsNullOrEmpty(address.Query) &&
        string.IsNullOrEmpty(address.Fragment) &&
        string.IsNullOrEmpty(address.UserInfo) &&
        address.IsDefaultPort &&
        Allowed.Any(a => string.Equals(a.Host, address.Host, StringComparison.Ordinal));

    public static bool IsAllowed(string? address) =>
        address is not null &&
        Uri.TryCreate(address, UriKind.Absolute, out var uri) &&
        IsAllowed(uri) &&
        string.Equals(address, uri.AbsoluteUri, StringComparison.Ordinal);

    public static string? Migrate(string? address) =>
        string.Equals(address, Retired, StringComparison.Ordinal)
            ? Primary.AbsoluteUri
            : address;

    public static Uri Migrate(Uri address) =>
        string.Equals(address.AbsoluteUri, Retired, StringComparison.Ordinal)
            ? Primary
            : address;
}
