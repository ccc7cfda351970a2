using System.Collections.Concurrent;
using Networmonitor.Models;

namespace Networmonitor.Services;

/// <summary>
/// Verifica os hosts em ciclos, em segundo plano: cada ciclo relê a lista, checa os ativos em
/// paralelo, grava o resultado e avisa por <see cref="HostChecked"/>. O próximo ciclo começa
/// <c>IntervalSeconds</c> depois do fim do anterior, ou já, com <see cref="CheckNow"/>.
/// </summary>
public sealed class MonitorService : IAsyncDisposable
{
    private static readonly TimeSpan RetencaoHistorico = TimeSpan.FromDays(30);

    private readonly HostRepository _hosts;
    private readonly CheckLogRepository _log;
    private readonly CheckService _check;
    private readonly SettingsService _settings;
    /// <summary>Uma fonte por host em verificação; CancelHost corta por aqui.</summary>
    private readonly ConcurrentDictionary<long, CancellationTokenSource> _emAndamento = new();
    /// <summary>Sinal de "verificar agora": encurta a espera entre ciclos.</summary>
    private readonly SemaphoreSlim _acordar = new(0, 1);
    private CancellationTokenSource? _cts;
    private Task? _laco;
    private volatile bool _emCiclo;
    /// <summary>Ticks do próximo ciclo (0 = ainda não há); long para leitura atômica entre threads.</summary>
    private long _proximaTicks;
    private DateTime _ultimaLimpeza = DateTime.MinValue;

    public event EventHandler<HostCheckedEventArgs>? HostChecked;
    public event EventHandler? CycleStarted;
    public event EventHandler? CycleCompleted;

    public MonitorService(HostRepository hosts, CheckLogRepository log, CheckService check, SettingsService settings)
    {
        _hosts = hosts;
        _log = log;
        _check = check;
        _settings = settings;
    }

    /// <summary>Quando começa o próximo ciclo; nulo antes do fim do primeiro.</summary>
    public DateTime? NextCheckAt =>
        Interlocked.Read(ref _proximaTicks) is var t and > 0 ? new DateTime(t, DateTimeKind.Local) : null;

    public bool IsCycleRunning => _emCiclo;

    public void Start()
    {
        // Calling Start twice keeps the first loop.
        if (_laco is not null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _laco = Task.Run(() => LacoAsync(ct));
    }

    /// <summary>Começa um ciclo agora; com um ciclo em andamento, não faz nada.</summary>
    public void CheckNow()
    {
        if (_emCiclo) return;
        try { _acordar.Release(); }
        catch (SemaphoreFullException) { /* já pedido */ }
    }

    /// <summary>Verifica um host agora, pelo mesmo caminho do ciclo; removido ou pausado é ignorado.</summary>
    public async Task CheckHostNowAsync(long id)
    {
        // Before Start, or after DisposeAsync, the check runs with no shutdown token.
        var ct = _cts?.Token ?? CancellationToken.None;
        try
        {
            var host = await _hosts.GetAsync(id, ct).ConfigureAwait(false);
            if (host is null || !host.IsActive) return;
            await VerificarAsync(host, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* cortado ou fechando o programa */ }
    }

    /// <summary>Corta a verificação em andamento de um host; o resultado não é gravado nem avisado.</summary>
    public void CancelHost(long id)
    {
        if (_emAndamento.TryGetValue(id, out var cts))
            try { cts.Cancel(); }
            catch (ObjectDisposedException) { /* acabou de terminar */ }
    }

    private async Task LacoAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var intervalo = await CicloAsync(ct).ConfigureAwait(false);
                await _acordar.WaitAsync(intervalo, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* encerramento limpo */ }
    }

    /// <summary>Um ciclo completo; devolve a espera até o próximo.</summary>
    private async Task<TimeSpan> CicloAsync(CancellationToken ct)
    {
        _emCiclo = true;
        CycleStarted?.Invoke(this, EventArgs.Empty);
        try
        {
            await LimparHistoricoSeNecessarioAsync(ct).ConfigureAwait(false);
            var hosts = await _hosts.GetAllAsync(ct).ConfigureAwait(false);
            await Task.WhenAll(hosts.Where(h => h.IsActive).Select(h => VerificarSeguroAsync(h, ct)))
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { /* um ciclo que falhou não derruba o laço */ }

        // O intervalo é relido a cada ciclo: uma configuração gravada vale a partir da próxima espera.
        var intervalo = TimeSpan.FromSeconds(_settings.Current.IntervalSeconds);
        Interlocked.Exchange(ref _proximaTicks, (DateTime.Now + intervalo).Ticks);
        _emCiclo = false;
        CycleCompleted?.Invoke(this, EventArgs.Empty);
        return intervalo;
    }

    private async Task VerificarSeguroAsync(MonitoredHost host, CancellationToken ct)
    {
        try { await VerificarAsync(host, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { /* host cortado ou app fechando */ }
        catch { /* a falha de um host não para os outros */ }
    }

    private async Task VerificarAsync(MonitoredHost host, CancellationToken ct)
    {
        using var hostCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (!_emAndamento.TryAdd(host.Id, hostCts)) return; // já está em verificação
        try
        {
            var resultado = await _check.CheckAsync(host.ToParsed(),
                new HostCheckState(host.LastStatus, host.ConsecutiveFailures),
                _settings.Current.ToCheckSettings(), hostCts.Token).ConfigureAwait(false);
            // Cortado entre o check e a gravação: o resultado é descartado.
            if (hostCts.IsCancellationRequested) return;

            var quando = DateTime.Now;
            await _hosts.SaveCheckAsync(host.Id, resultado, quando, CancellationToken.None).ConfigureAwait(false);
            if (_settings.Current.KeepHistory)
                await _log.AddAsync(host.Id, resultado, quando, CancellationToken.None).ConfigureAwait(false);

            HostChecked?.Invoke(this, new HostCheckedEventArgs(host.Id, host.Address, resultado, quando, host.LastStatus));
        }
        finally
        {
            _emAndamento.TryRemove(new KeyValuePair<long, CancellationTokenSource>(host.Id, hostCts));
        }
    }

    private async Task LimparHistoricoSeNecessarioAsync(CancellationToken ct)
    {
        // At most one purge per day, the first on the first cycle.
        if (DateTime.Now - _ultimaLimpeza < TimeSpan.FromDays(1)) return;
        _ultimaLimpeza = DateTime.Now;
        try { await _log.PurgeOlderThanAsync(RetencaoHistorico, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch { /* histórico velho não é motivo para parar de monitorar */ }
    }

    public async ValueTask DisposeAsync()
    {
        var cts = _cts;
        if (cts is null) return;
        _cts = null;
        cts.Cancel();
        try { if (_laco is not null) await _laco.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        cts.Dispose();
        _laco = null;
    }
}
