/*
 * Tests CheckService with scripted ping and TCP probes under a 1000 ms timeout, a 100 ms slow
 * threshold and three failures to red. Each case parses an address, runs one check from a given
 * prior state, then compares status, reason, latency, pings answered, port result and failure
 * count.
 */
using Networmonitor.Models;
using Networmonitor.Services;

namespace Networmonitor.Tests;

public class CheckServiceTests
{
    /// <summary>
    /// FailuresToRed 3 is why the tolerance reasons below read "(n/3)".
    /// </summary>
    private static readonly CheckSettings Limites = new(TimeoutMs: 1000, SlowThresholdMs: 100, FailuresToRed: 3);

    /// <summary>Cada ping devolve o próximo tempo da lista (nulo = sem resposta).</summary>
    private sealed class Pings(bool dns, params long?[] tempos) : IPingProbe
    {
        /// <summary>
        /// Starts at -1 so the first Increment yields index 0; the modulo repeats the list however
        /// many pings one check sends.
        /// </summary>
        private int _i = -1;
        public Task<PingOutcome> PingAsync(string host, int timeoutMs, CancellationToken ct)
        {
            var t = tempos[Interlocked.Increment(ref _i) % tempos.Length];
            // A DNS failure is reported only for an unanswered ping, and only when dns is set.
            return Task.FromResult(new PingOutcome(t is not null, t, dns && t is null));
        }
    }

    private sealed class Tcp(bool conecta, bool dns = false) : ITcpProbe
    {
        /// <summary>
        /// A connection reports 7 ms; a failed one reports no latency.
        /// </summary>
        public Task<TcpOutcome> ConnectAsync(string host, int port, int timeoutMs, CancellationToken ct) =>
            Task.FromResult(new TcpOutcome(conecta, conecta ? 7 : null, dns));
    }

    /// <summary>
    /// Without a prior state, the check starts from HostCheckState.Inicial.
    /// </summary>
    private static Task<CheckResult> Checar(string endereco, IPingProbe ping, ITcpProbe tcp, HostCheckState? anterior = null) =>
        new CheckService(ping, tcp).CheckAsync(AddressParser.Parse(endereco).Address!, anterior ?? HostCheckState.Inicial, Limites, default);

    [Theory]
    [InlineData(new long[] { 10, 20, 31, 20 }, HostStatus.Online, "Online", 20L)]
    [InlineData(new long[] { 150, 150, 150, 150 }, HostStatus.Atencao, "Lentidão", 150L)]
    public async Task Pings_decidem_o_host_sem_porta(long[] tempos, HostStatus status, string motivo, long media)
    {
        var r = await Checar("servidor", new Pings(false, tempos.Cast<long?>().ToArray()), new Tcp(false));

        // PortOk is expected to be null because the address has no port; all four pings answer.
        Assert.Equal((status, motivo, media, 4, (bool?)null), (r.Status, r.Reason, r.LatencyMs, r.PingsOk, r.PortOk));
    }

    [Fact]
    public async Task Perda_parcial_e_instavel()
    {
        // Times cycle 10, null, so two of four pings answer, and the expected result is Atencao
        // with "Lentidão".
        var r = await Checar("servidor", new Pings(false, 10, null), new Tcp(false));

        Assert.Equal((HostStatus.Atencao, "Lentidão", 2), (r.Status, r.Reason, r.PingsOk));
    }

    [Fact]
    public async Task Porta_que_responde_sem_ping_e_online_com_o_tempo_do_tcp()
    {
        // With every ping unanswered, an open port still gives Online, with the TCP time of 7 ms
        // as latency.
        var r = await Checar("servidor:443", new Pings(false, [null]), new Tcp(true));

        Assert.Equal((HostStatus.Online, 7L, true), (r.Status, r.LatencyMs, r.PortOk));
    }

    [Fact]
    public async Task Porta_fechada_com_ping_e_atencao()
    {
        var r = await Checar("servidor:443", new Pings(false, 5), new Tcp(false));

        Assert.Equal((HostStatus.Atencao, "Porta não responde", false), (r.Status, r.Reason, r.PortOk));
    }

    [Theory]
    [InlineData(true, "DNS não resolve")]
    [InlineData(false, "Sem acesso")]
    public async Task Motivo_da_falha(bool dns, string motivo)
    {
        // Prior state SemAcesso with 5 failures becomes 6 and stays SemAcesso; only the reason
        // depends on the DNS flag.
        var r = await Checar("servidor", new Pings(dns, [null]), new Tcp(false), new HostCheckState(HostStatus.SemAcesso, 5));

        Assert.Equal((HostStatus.SemAcesso, motivo, 6), (r.Status, r.Reason, r.ConsecutiveFailures));
    }

    [Fact]
    public async Task Tolerancia_segura_o_status_ate_o_limite_e_zera_no_sucesso()
    {
        var semResposta = new Pings(false, [null]);

        // Online with 0 failures becomes 1 of 3, so the status stays Online and the reason carries
        // "(1/3)".
        var primeira = await Checar("servidor", semResposta, new Tcp(false), new HostCheckState(HostStatus.Online, 0));
        // Desconhecido with 1 failure becomes 2 of 3, and the expected status is Atencao.
        var deDesconhecido = await Checar("servidor", semResposta, new Tcp(false), new HostCheckState(HostStatus.Desconhecido, 1));
        // Online with 2 failures reaches 3, the limit, giving SemAcesso with no counter in the
        // reason.
        var terceira = await Checar("servidor", semResposta, new Tcp(false), new HostCheckState(HostStatus.Online, 2));
        // One answered ping from SemAcesso with 3 failures returns Online and resets the counter
        // to 0.
        var volta = await Checar("servidor", new Pings(false, 5), new Tcp(false), new HostCheckState(HostStatus.SemAcesso, 3));

        Assert.Equal((HostStatus.Online, "Sem acesso (1/3)", 1), (primeira.Status, primeira.Reason, primeira.ConsecutiveFailures));
        Assert.Equal((HostStatus.Atencao, "Sem acesso (2/3)"), (deDesconhecido.Status, deDesconhecido.Reason));
        Assert.Equal((HostStatus.SemAcesso, "Sem acesso", 3), (terceira.Status, terceira.Reason, terceira.ConsecutiveFailures));
        Assert.Equal((HostStatus.Online, 0), (volta.Status, volta.ConsecutiveFailures));
    }
}
