/*
 * Translates upstream verification results and failures into outcome and safe-code pairs, and
 * checks pairs against an allowlist. Both normalizers return a pair that IsAllowed accepts.
 * RunFixedSelfTest confirms this for fixed inputs and checks that raw upstream codes are refused.
 */
namespace JalvaRa.Shared.Chz;

/// <summary>
/// Outcome holds one of the three outcome constants below; SafeResultCode is the normalized code
/// paired with it.
/// </summary>
internal sealed record ChzCompletionClassification(string Outcome, string SafeResultCode);

internal static class ChzCompletionCodeContract
{
    internal const string VerifiedOutcome = "verified";
    internal const string RetryableOutcome = "retryable";
    internal const string RejectedOutcome = "rejected";

    /// <summary>
    /// Only two exact pairs become terminal outcomes. A mismatched pair such as ("verified",
    /// "CHZ_CRYPTO_TAIL_REJECTED"), a null, or any unknown input falls to retryable indeterminate,
    /// the same result the explicit ambiguous arm gives.
    /// </summary>
    internal static ChzCompletionClassification NormalizeTrueApiResult(string trueApiOutcome, string trueApiSafeCode)
        => (trueApiOutcome, trueApiSafeCode) switch
        {
            (VerifiedOutcome, "CHZ_CRYPTO_TAIL_VERIFIED") => new(VerifiedOutcome, "CHZ_CODE_VERIFIED"),
            (RejectedOutcome, "CHZ_CRYPTO_TAIL_REJECTED") => new(RejectedOutcome, "CHZ_CODE_REJECTED"),
            ("ambiguous", "CHZ_VERIFICATION_RESPONSE_AMBIGUOUS") => new(RetryableOutcome, "CHZ_RESPONSE_INDETERMINATE"),
            _ => new(RetryableOutcome, "CHZ_RESPONSE_INDETERMINATE")
        };

    /// <summary>
    /// Every failure maps to a retryable outcome; only the reported reason differs. An unlisted
    /// code such as "TRUE_API_RESPONSE_INVALID" becomes indeterminate.
    /// </summary>
    internal static ChzCompletionClassification NormalizeTrueApiFailure(string trueApiSafeCode)
        => trueApiSafeCode switch
        {
            "TRUE_API_TOKEN_INVALID" or "TRUE_API_AUTH_REQUIRED" => new(RetryableOutcome, "CHZ_AUTH_REQUIRED"),
            "TRUE_API_SESSION_EXPIRED" => new(RetryableOutcome, "CHZ_SESSION_EXPIRED"),
            "TRUE_API_RATE_LIMITED" => new(RetryableOutcome, "CHZ_RATE_LIMITED"),
            "TRUE_API_RETRYABLE_UPSTREAM_ERROR" => new(RetryableOutcome, "CHZ_NETWORK_UNAVAILABLE"),
            _ => new(RetryableOutcome, "CHZ_RESPONSE_INDETERMINATE")
        };

    /// <summary>
    /// Pairs are compared ordinally and case-sensitively, and a null or unknown outcome is refused.
    /// The retryable list also admits ONEC_MARKING_CODE_READ_UNAVAILABLE, which neither normalizer
    /// here produces.
    /// </summary>
    internal static bool IsAllowed(string outcome, string safeResultCode) => outcome switch
    {
        VerifiedOutcome => string.Equals(safeResultCode, "CHZ_CODE_VERIFIED", StringComparison.Ordinal),
        RetryableOutcome => safeResultCode is "CHZ_AUTH_REQUIRED" or "CHZ_SESSION_EXPIRED" or "CHZ_NETWORK_UNAVAILABLE"
            or "CHZ_RATE_LIMITED" or "CHZ_RESPONSE_INDETERMINATE" or "ONEC_MARKING_CODE_READ_UNAVAILABLE",
        RejectedOutcome => string.Equals(safeResultCode, "CHZ_CODE_REJECTED", StringComparison.Ordinal),
        _ => false
    };

    internal static bool RunFixedSelfTest()
    {
        var mappings = new[]
        {
            (NormalizeTrueApiResult(VerifiedOutcome, "CHZ_CRYPTO_TAIL_VERIFIED"), VerifiedOutcome, "CHZ_CODE_VERIFIED"),
            (NormalizeTrueApiResult(RejectedOutcome, "CHZ_CRYPTO_TAIL_REJECTED"), RejectedOutcome, "CHZ_CODE_REJECTED"),
            (NormalizeTrueApiResult("ambiguous", "CHZ_VERIFICATION_RESPONSE_AMBIGUOUS"), RetryableOutcome,
                "CHZ_RESPONSE_INDETERMINATE"),
            (NormalizeTrueApiResult("unexpected", "UNEXPECTED"), RetryableOutcome, "CHZ_RESPONSE_INDETERMINATE"),
            (NormalizeTrueApiFailure("TRUE_API_AUTH_REQUIRED"), RetryableOutcome, "CHZ_AUTH_REQUIRED"),
            (NormalizeTrueApiFailure("TRUE_API_TOKEN_INVALID"), RetryableOutcome, "CHZ_AUTH_REQUIRED"),
            (NormalizeTrueApiFailure("TRUE_API_RATE_LIMITED"), RetryableOutcome, "CHZ_RATE_LIMITED"),
            (NormalizeTrueApiFailure("TRUE_API_RETRYABLE_UPSTREAM_ERROR"), RetryableOutcome, "CHZ_NETWORK_UNAVAILABLE"),
            (NormalizeTrueApiFailure("TRUE_API_RESPONSE_INVALID"), RetryableOutcome, "CHZ_RESPONSE_INDETERMINATE")
        };
        // Passes only if each mapping yields its expected pair and that pair is allowed, while raw
        // upstream codes, and a valid code under an unknown outcome, are refused.
        return mappings.All(item => item.Item1.Outcome == item.Item2 && item.Item1.SafeResultCode == item.Item3
                                    && IsAllowed(item.Item1.Outcome, item.Item1.SafeResultCode))
               && !IsAllowed(VerifiedOutcome, "CHZ_CRYPTO_TAIL_VERIFIED")
               && !IsAllowed(RejectedOutcome, "CHZ_CRYPTO_TAIL_REJECTED")
               && !IsAllowed(RetryableOutcome, "CHZ_VERIFICATION_RESPONSE_AMBIGUOUS")
               && !IsAllowed("unexpected", "CHZ_CODE_VERIFIED");
    }
}
