/*
 * Declares an asynchronous open operation for a scheduled window that returns a nullable Guid.
 */
using System.Threading.Tasks;

namespace JalvaRa.Workstation.Agent.Services;

internal interface IScheduledChzAuthenticator
{
    Task<Guid?> OpenAsync(
        ScheduledChzWindow window,
        CancellationToken cancellationToken);
}
