using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Networmonitor.Services;

/// <summary>
/// DnsFailure is reported apart from Success so a name that does not resolve can be shown as a DNS
/// fault rather than as an unreachable host.
/// </summary>
public readonly record struct PingOutcome(bool Success, long? RoundtripMs, bool DnsFailure);

public readonly record struct TcpOutcome(bool Connected, long? ElapsedMs, bool DnsFailure);

/// <summary>As falhas de DNS têm de poder ser MOSTRADAS, não baixadas a silêncio.</summary>
internal static class SocketErrors
{
    // Números da própria plataforma, preservados como estão:
    // 11001 = HOST_NOT_FOUND, 11002 = TRY_AGAIN.
    public static bool IsDns(SocketError e) =>
        e is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData;
}

public sealed class SystemPingProbe : IPingProbe
{
    public async Task<PingOutcome> PingAsync(string host, int timeoutMs, CancellationToken ct)
    {
        using var ping = new Ping();
        try
        {
            // WaitAsync only stops the wait on cancellation; the ping itself still runs until its
            // own timeoutMs expires.
            var reply = await ping.SendPingAsync(host, timeoutMs).WaitAsync(ct).ConfigureAwait(false);
            return reply.Status == IPStatus.Success
                ? new PingOutcome(true, reply.RoundtripTime, false)
                : new PingOutcome(false, null, false);
        }
        // O .NET embrulha a falha de resolução de nome numa PingException cujo InnerException
        // é mesmo o SocketException — sem este filtro, um nome partido voltava «Tempo esgotado».
        catch (PingException e) when (e.InnerException is SocketException s && SocketErrors.IsDns(s.SocketErrorCode))
        {
            return new PingOutcome(false, null, true);
        }
        catch (PingException)
        {
            // Any other ping failure counts as down without a DNS flag, so DNS is claimed only
            // when the inner socket error proves it.
            return new PingOutcome(false, null, false);
        }
        catch (SocketException s)
        {
            return new PingOutcome(false, null, SocketErrors.IsDns(s.SocketErrorCode));
        }
    }
}

public sealed class SocketTcpProbe : ITcpProbe
{
    public async Task<TcpOutcome> ConnectAsync(string host, int port, int timeoutMs, CancellationToken ct)
    {
        // O timeout é soberano: esgotado, não espera mais nada.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source fires on either the caller's token or the timeout, so the connect
        // never outlasts timeoutMs.
        cts.CancelAfter(timeoutMs);

        // Started before the connect so the elapsed time includes name resolution as well as the
        // handshake.
        var sw = Stopwatch.StartNew();
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            return new TcpOutcome(true, sw.ElapsedMilliseconds, false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Foi o NOSSO timeout a disparar — "tempo esgotado" é a resposta honesta.
            return new TcpOutcome(false, null, false);
        }
        catch (SocketException e)
        {
            // A refused or unreachable connection returns not connected; only the DNS codes set
            // the flag.
            return new TcpOutcome(false, null, SocketErrors.IsDns(e.SocketErrorCode));
        }
    }
}
