using System.Threading;
using System.Threading.Tasks;

namespace Networmonitor.Services;

/// <summary>
/// Sonda de TCP: host + porta + timeout + cancelamento, devolve um <see cref="TcpOutcome"/>.
/// </summary>
public interface ITcpProbe
{
    /// <summary>
    /// Port is a TCP port number; timeoutMs limits the connect attempt, and the token can cancel it
    /// sooner.
    /// </summary>
    Task<TcpOutcome> ConnectAsync(string host, int port, int timeoutMs, CancellationToken ct);
}
