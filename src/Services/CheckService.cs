using Networmonitor.Models;

namespace Networmonitor.Services;

/// <summary>
/// Decide o estado de um alvo a partir de uma rodada de quatro pings e, quando há
/// porta, de uma tentativa de TCP.
/// </summary>
public sealed class CheckService
{
    /// <summary>Quantidade de pings por rodada de verificação.</summary>
    public const int PingCount = 4;

    private IPingProbe _ping;
    private ITcpProbe _tcp;
    /// <summary>Construtor com injeção de pings e TCP.</summary>
    public CheckService(IPingProbe ping, ITcpProbe tcp) { _ping = ping; _tcp = tcp; }

    /// <summary>
    /// Verifica o alvo agora. Os pings e a tentativa de TCP rodam em paralelo, cada
    /// um com o timeout de <c>TimeoutMs</c> ms.
    /// </summary>
    public async Task<CheckResult> CheckAsync(ParsedAddress alvo, HostCheckState anterior,
        CheckSettings cfg, CancellationToken ct)
    {
        // All PingCount pings start together and the TCP attempt starts before any await, so a
        // full round takes about one TimeoutMs, not several.
        var pings = Task.WhenAll(Enumerable.Range(0, PingCount)
            .Select(_ => _ping.PingAsync(alvo.Host, cfg.TimeoutMs, ct)));
        var tarefaTcp = alvo.Port is { } porta
            ? _tcp.ConnectAsync(alvo.Host, porta, cfg.TimeoutMs, ct)
            : (Task<TcpOutcome>?)null;
        var resultados = await pings.ConfigureAwait(false);
        TcpOutcome? tcp = tarefaTcp is null ? null : await tarefaTcp.ConfigureAwait(false);

        var ok = resultados.Where(r => r.Success).ToArray();
        var responderam = ok.Length;
        bool? tcpOk = tcp?.Connected;
        // The average counts only pings that succeeded. With no ping reply, the TCP connect time
        // is used when the port answered. Example: replies of 10, 20 and 31 ms average 20.33,
        // which rounds to 20.
        long? media = responderam > 0
            ? (long)Math.Round(ok.Average(r => r.RoundtripMs.GetValueOrDefault()))
            : (tcp is { Connected: true } t ? t.ElapsedMs : null);
        // A single reply is enough for the average to count as slow, as long as it is above
        // SlowThresholdMs.
        bool lento = responderam > 0 && media > cfg.SlowThresholdMs;
        // Between 1 and PingCount-1 replies, for example 3 of 4, counts as unstable. Zero replies
        // or all replies do not.
        bool instavel = responderam is > 0 and < PingCount;

        HostStatus status;
        string motivo;
        if (alvo.HasPort)
        {
            // Hosts com porta não dependem do ICMP: a porta decide.
            if (tcpOk == true)
            {
                // Slowness and instability only apply when ICMP answered. A port that answers with
                // no pings is Online.
                if (responderam > 0 && (lento || instavel))
                {
                    status = HostStatus.Atencao;
                    motivo = "Lentidão";
                }
                else
                {
                    status = HostStatus.Online;
                    motivo = "Online";
                }
            }
            else if (responderam > 0)
            {
                status = HostStatus.Atencao;
                motivo = "Porta não responde";
            }
            else
            {
                status = HostStatus.SemAcesso;
                motivo = MotivoFalha(resultados, tcp);
            }
        }
        // Equipamento comum: valem os pings.
        else if (responderam == 0)
        {
            status = HostStatus.SemAcesso;
            motivo = MotivoFalha(resultados, tcp);
        }
        else if (lento || instavel)
        {
            status = HostStatus.Atencao;
            motivo = "Lentidão";
        }
        else
        {
            status = HostStatus.Online;
            motivo = "Online";
        }

        if (status == HostStatus.SemAcesso)
        {
            // Sem acesso, mas ainda dentro da tolerância: mantém o status anterior
            // (ou "Atenção") até FailuresToRed falhas seguidas.
            int falhas = anterior.ConsecutiveFailures + 1;
            // A FailuresToRed of zero or less is treated as 1, so the first failure already
            // reports SemAcesso.
            int limite = Math.Max(1, cfg.FailuresToRed);

            if (falhas < limite)
            {
                // Desconhecido and Inativo cannot hold a failure in the tolerance window, so
                // Atencao is shown in their place. Example: with a limit of 3, the 2nd failure in
                // a row shows "Sem acesso (2/3)" and keeps the earlier status.
                return new CheckResult(anterior.StatusNaTolerancia, media, $"{motivo} ({falhas}/{limite})", falhas,
                    responderam, PingCount, tcpOk);
            }

            return new CheckResult(HostStatus.SemAcesso, media, motivo, falhas, responderam,
                PingCount, tcpOk);
        }

        // Any result other than SemAcesso resets the failure streak to 0.
        return new CheckResult(status, media, motivo, 0, responderam, PingCount, tcpOk);
    }

    /// <summary>
    /// "DNS não resolve" quando todos os pings ou a tentativa de TCP falharam na
    /// resolução do nome; caso contrário, "Sem acesso".
    /// </summary>
    private static string MotivoFalha(PingOutcome[] pings, TcpOutcome? tcp) =>
        pings.All(p => p.DnsFailure) || (tcp?.DnsFailure ?? false)
            ? "DNS não resolve"
            : "Sem acesso";
}
