/*
 * Tests the host monitor service. The cases cover a full cycle over stored hosts with a real ping
 * and a real TCP probe, scheduling of the next cycle, on-demand checks, and dropping a check that
 * was cancelled while running. Servico wires the host and log repositories, a check service and
 * the settings from the shared temporary database. The tests observe results through the
 * HostChecked and CycleCompleted events and through what is stored afterwards.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Networmonitor.Models;
using Networmonitor.Services;

namespace Networmonitor.Tests;

public sealed class MonitorServiceTests : IAsyncLifetime
{
    private readonly BancoTemporario _banco = new();
    private HostRepository _hosts = null!;
    private CheckLogRepository _log = null!;
    private SettingsService _settings = null!;

    public async Task InitializeAsync()
    {
        await _banco.InitializeAsync();
        _hosts = new HostRepository(_banco.Db);
        _log = new CheckLogRepository(_banco.Db);
        _settings = new SettingsService(_banco.Db);
        // Loads the stored settings so that Current is filled before any test changes it.
        await _settings.LoadAsync();
    }

    public Task DisposeAsync() => _banco.DisposeAsync();

    /// <summary>
    /// The ping probe is always supplied by the test. The TCP probe defaults to a real socket probe
    /// when none is given.
    /// </summary>
    private MonitorService Servico(IPingProbe ping, ITcpProbe? tcp = null) =>
        new(_hosts, _log, new CheckService(ping, tcp ?? new SocketTcpProbe()), _settings);

    private async Task<long> AdicionarAsync(string endereco) =>
        (await _hosts.AddAsync(AddressParser.Parse(endereco).Address!)).Host!.Id;

    [Fact]
    public async Task Start_verifica_os_hosts_ativos_grava_e_avisa()
    {
        // Port 0 lets the operating system pick a free port, and the listener makes that port
        // accept TCP.
        using var ouvinte = new TcpListener(IPAddress.Loopback, 0);
        ouvinte.Start();
        var portaAberta = ((IPEndPoint)ouvinte.LocalEndpoint).Port;
        var portaFechada = Servidores.PortaLivre();
        var aberto = await AdicionarAsync($"127.0.0.1:{portaAberta}");
        var fechado = await AdicionarAsync($"127.0.0.1:{portaFechada}");
        // The third host has no port and is paused before the cycle starts.
        var pausado = await AdicionarAsync("127.0.0.1");
        await _hosts.SetActiveAsync(pausado, false);

        await using var servico = Servico(new SystemPingProbe());
        // Keeps the last event for each host id.
        var recebidos = new ConcurrentDictionary<long, HostCheckedEventArgs>();
        var fim = new TaskCompletionSource();
        servico.HostChecked += (_, e) => recebidos[e.HostId] = e;
        servico.CycleCompleted += (_, _) => fim.TrySetResult();
        servico.Start();
        await fim.Task.WaitAsync(TimeSpan.FromSeconds(20));

        // Only active hosts are checked, so the paused one raises no event.
        Assert.Equal([aberto, fechado], recebidos.Keys.Order());
        Assert.Equal(HostStatus.Online, recebidos[aberto].Result.Status);
        Assert.Equal(HostStatus.Desconhecido, recebidos[aberto].PreviousStatus);
        Assert.Equal($"127.0.0.1:{portaAberta}", recebidos[aberto].Address);
        // A port that does not answer gives Atencao, with the reason "Porta não responde".
        Assert.Equal(HostStatus.Atencao, recebidos[fechado].Result.Status);
        Assert.Equal("Porta não responde", recebidos[fechado].Result.Reason);

        var salvoAberto = (await _hosts.GetAsync(aberto))!;
        Assert.Equal(HostStatus.Online, salvoAberto.LastStatus);
        Assert.NotNull(salvoAberto.LastLatencyMs);
        Assert.Equal(HostStatus.Atencao, (await _hosts.GetAsync(fechado))!.LastStatus);
        // The paused host is left untouched: still Inativo, never checked, and with no log entry.
        var intocado = (await _hosts.GetAsync(pausado))!;
        Assert.Equal(HostStatus.Inativo, intocado.LastStatus);
        Assert.Null(intocado.LastCheckAt);

        Assert.Equal(HostStatus.Online, Assert.Single(await _log.GetRecentAsync(aberto)).Status);
        Assert.Equal("Porta não responde", Assert.Single(await _log.GetRecentAsync(fechado)).Detail);
        Assert.Empty(await _log.GetRecentAsync(pausado));
    }

    [Fact]
    public async Task Fim_do_ciclo_marca_a_proxima_verificacao_pelo_intervalo()
    {
        // A 600-second interval keeps the next cycle far beyond the end of the test.
        await _settings.SaveAsync(_settings.Current with { IntervalSeconds = 600 });
        await using var servico = Servico(new PingFixo(true));
        var fim = new TaskCompletionSource<(bool Rodando, DateTime? Proxima)>();
        // Captures the state at the moment of the event: the cycle has stopped running and
        // NextCheckAt is already set.
        servico.CycleCompleted += (_, _) => fim.TrySetResult((servico.IsCycleRunning, servico.NextCheckAt));
        // Before Start, no next check is scheduled.
        Assert.Null(servico.NextCheckAt);

        var antes = DateTime.Now;
        servico.Start();
        var (rodando, proxima) = await fim.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.False(rodando);
        // The next check is the end of the cycle plus 600 s, so it lies between the start time
        // plus 600 s and the current time plus 600 s.
        Assert.InRange(proxima!.Value, antes.AddSeconds(600), DateTime.Now.AddSeconds(600));
    }

    [Fact]
    public async Task CheckHostNowAsync_verifica_so_host_ativo_e_sem_historico_quando_desligado()
    {
        // With history turned off, checks update the host but write no log rows.
        await _settings.SaveAsync(_settings.Current with { KeepHistory = false });
        var ativo = await AdicionarAsync("servidor-a");
        var pausado = await AdicionarAsync("servidor-b");
        await _hosts.SetActiveAsync(pausado, false);
        await using var servico = Servico(new PingFixo(true));
        var avisos = new List<long>();
        servico.HostChecked += (_, e) => avisos.Add(e.HostId);

        await servico.CheckHostNowAsync(ativo);
        await servico.CheckHostNowAsync(pausado);
        // An id with no host must be ignored without throwing.
        await servico.CheckHostNowAsync(9999);

        // Only the active host raised HostChecked; the paused host and the unknown id did not.
        Assert.Equal([ativo], avisos);
        Assert.Equal(HostStatus.Online, (await _hosts.GetAsync(ativo))!.LastStatus);
        Assert.Equal(0, await _log.CountAsync());
    }

    [Fact]
    public async Task CancelHost_descarta_o_resultado_em_andamento()
    {
        var id = await AdicionarAsync("servidor-a");
        // Liberar holds the ping until the test releases it.
        var ping = new PingFixo(true) { Liberar = new TaskCompletionSource() };
        await using var servico = Servico(ping);
        var avisos = 0;
        servico.HostChecked += (_, _) => avisos++;

        var verificacao = servico.CheckHostNowAsync(id);
        // Waits until the probe is running, so that the cancellation hits a check in flight.
        await ping.Entrou.Task.WaitAsync(TimeSpan.FromSeconds(5));
        servico.CancelHost(id);
        // PingFixo ignores the token, so the ping still completes after the cancel. The service
        // must then drop that result itself.
        ping.Liberar.SetResult();
        await verificacao;

        // The dropped result raises no event, leaves the status Desconhecido and writes no log
        // row.
        Assert.Equal(0, avisos);
        Assert.Equal(HostStatus.Desconhecido, (await _hosts.GetAsync(id))!.LastStatus);
        Assert.Equal(0, await _log.CountAsync());
    }

    /// <summary>Ping que responde sempre igual; com Liberar, só responde quando o teste manda (e não ouve o cancelamento).</summary>
    private sealed class PingFixo(bool sucesso) : IPingProbe
    {
        /// <summary>
        /// When set, PingAsync waits for it before answering.
        /// </summary>
        public TaskCompletionSource? Liberar { get; init; }
        /// <summary>
        /// RunContinuationsAsynchronously keeps the test's continuation after Entrou from running
        /// inline inside PingAsync.
        /// </summary>
        public TaskCompletionSource Entrou { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public async Task<PingOutcome> PingAsync(string host, int timeoutMs, CancellationToken ct)
        {
            Entrou.TrySetResult();
            if (Liberar is not null) await Liberar.Task;
            // A success reports 5 ms of latency, while a failure reports no latency.
            return new PingOutcome(sucesso, sucesso ? 5 : null, false);
        }
    }
}
