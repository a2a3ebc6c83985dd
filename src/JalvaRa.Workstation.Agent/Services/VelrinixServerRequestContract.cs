namespace JalvaRa.Workstation.Agent.Services;

// Marks every request this agent sends to the VELRINIX server.
internal static class VelrinixServerRequestContract
{
    /// <summary>
    /// Post calls this on every withdrawal request; it is the only header this class adds.
    /// </summary>
    internal static void Apply(HttpRequestMessage request) =>
        request.Headers.Add("X-VELRINIX-Request", "1");
}
