namespace JalvaRa.PrintAgent;

/// <summary>Locally validated configuration or protocol failure with no diagnostic interpolation.</summary>
internal sealed class PrintAgentConfigurationException(string errorCode) : Exception(errorCode)
{
    /// <summary>
    /// The fixed code is also the exception message, so no input text is added to it.
    /// </summary>
    public string ErrorCode { get; } = errorCode;
}

/// <summary>A protected API response contained fields outside the wire contract.</summary>
internal sealed class PrintAgentProtocolException(string errorCode) : Exception(errorCode)
{
    /// <summary>
    /// As above, the code alone is the message.
    /// </summary>
    public string ErrorCode { get; } = errorCode;
}
