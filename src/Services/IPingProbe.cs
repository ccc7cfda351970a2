using System.Threading;
using System.Threading.Tasks;

namespace Networmonitor.Services;

/// <summary>
/// Sonda de ICMP: host + timeout + cancelamento, devolve um <see cref="PingOutcome"/>.
/// </summary>
public interface IPingProbe
{
    /// <summary>
    /// Both the timeout and the token can end the ping; the result is returned as a PingOutcome
    /// instead of a thrown exception.
    /// </summary>
    Task<PingOutcome> PingAsync(string host, int timeoutMs, CancellationToken ct);
}
