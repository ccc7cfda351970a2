using System.Collections.Concurrent;
using Networmonitor.Models;

namespace Networmonitor.Services;

/// <summary>
/// Executa os bancos de dados do app, em paralelo e em segundo plano.
/// Separado do <see cref="MonitorService"/> de propósito: aquele mede a rede e decide a pintura,
/// este roda SQL. Misturar os dois no mesmo laço faria uma consulta lenta travar os pings.
/// </summary>
public sealed class DbMonitorService : IAsyncDisposable
{
    /// <summary>4 consultas ao mesmo tempo basta para o espaço de Monitor. Mais que isso só divide o CPU/rede.</summary>
    private const int MaxConcorrencia = 4;
    /// <summary>
    /// The schedule is reread at least this often even if nobody calls Invalidate, so edits made
    /// elsewhere still show up.
    /// </summary>
    private static readonly TimeSpan RecarregarACada = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan RetencaoHistorico = TimeSpan.FromDays(30);

    private readonly DbMonitorRepository _repo;
    private readonly DbCheckService _check;
    private readonly SettingsService _settings;
    private readonly SemaphoreSlim _limite = new(MaxConcorrencia);
    /// <summary>
    /// One source per monitor while it runs; CancelMonitor looks it up here, and ExecutarAsync uses
    /// it to refuse a second concurrent run of the same id.
    /// </summary>
    private readonly ConcurrentDictionary<long, CancellationTokenSource> _emAndamento = new();
    /// <summary>
    /// Scheduled runs only; a monitor present here is skipped by TickAsync until its task finishes
    /// and the continuation removes it.
    /// </summary>
    private readonly ConcurrentDictionary<long, Task> _tarefas = new();
    /// <summary>
    /// Next due time per monitor; a missing entry means due now, which is why Invalidate and
    /// CheckAllNow just remove entries.
    /// </summary>
    private readonly ConcurrentDictionary<long, DateTime> _proxima = new();
    private CancellationTokenSource? _cts;
    private Task? _laco;
    /// <summary>
    /// Starts true so the first tick loads the list right away.
    /// </summary>
    private volatile bool _recarregar = true;
    private DateTime _ultimaCarga = DateTime.MinValue;
    private DateTime _ultimaLimpeza = DateTime.MinValue;
    private IReadOnlyList<DbMonitorConfig> _agenda = Array.Empty<DbMonitorConfig>();

    public event EventHandler<DbCheckedEventArgs>? DbChecked;

    public DbMonitorService(DbMonitorRepository repo, DbCheckService check, SettingsService settings)
    {
        _repo = repo;
        _check = check;
        _settings = settings;
    }

    public void Start()
    {
        // Calling Start twice keeps the first loop.
        if (_laco is not null) return;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _laco = Task.Run(() => LacoAsync(ct));
    }

    /// <summary>Recarrega a lista de bancos do SQLite na próxima passada do laço.</summary>
    public void Invalidate(long? monitorId = null)
    {
        if (monitorId is long id) _proxima.TryRemove(id, out _);
        _recarregar = true;
    }

    /// <summary>Manda verificar um banco agora, fora do calendário. Segue o semáforo, então espera a vez.</summary>
    public async Task CheckNowAsync(long monitorId)
    {
        // Before Start, or after DisposeAsync, the check runs with no shutdown token.
        var ct = _cts?.Token ?? CancellationToken.None;
        try { await ExecutarAsync(monitorId, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { /* fechando o programa */ }
    }

    /// <summary>Verifica todos já, sem mexer nos calendários individuais.</summary>
    public void CheckAllNow()
    {
        _proxima.Clear();
        _recarregar = true;
    }

    /// <summary>Corta a consulta em andamento de um banco, se houver. Usado antes de apagá-lo.</summary>
    public void CancelMonitor(long monitorId)
    {
        // Only cancels a running check; one waiting at the semaphore is cut too, since it
        // registered itself before waiting.
        if (_emAndamento.TryGetValue(monitorId, out var cts))
            try { cts.Cancel(); }
            catch (ObjectDisposedException) { /* acabou de terminar */ }
        _proxima.TryRemove(monitorId, out _);
    }

    private async Task LacoAsync(CancellationToken ct)
    {
        using var relogio = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            // One-second ticks bound how late a due check can start; intervals are at least 10
            // seconds.
            while (await relogio.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                try { await TickAsync(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch { /* um tick que falhou não derruba o laço */ }
            }
        }
        catch (OperationCanceledException) { /* encerramento limpo */ }
    }

    private async Task TickAsync(CancellationToken ct)
    {
        // Lista dos bancos: releitura esporádica, igual ao MonitorService recarrega os hosts.
        if (_recarregar || DateTime.Now - _ultimaCarga > RecarregarACada)
        {
            _recarregar = false;
            _ultimaCarga = DateTime.Now;
            var agenda = await _repo.GetAllAsync(ct).ConfigureAwait(false);
            _agenda = agenda;
            var ids = agenda.Select(m => m.Id).ToHashSet();
            // Drops due times of monitors deleted from the database so the dictionary does not
            // grow.
            foreach (var foraDaLista in _proxima.Keys.Where(id => !ids.Contains(id)).ToList())
                _proxima.TryRemove(foraDaLista, out _);
        }

        await LimparHistoricoSeNecessarioAsync(ct).ConfigureAwait(false);

        var agora = DateTime.Now;
        foreach (var db in _agenda)
        {
            // Paused monitors keep their due time, so on reactivation they run at once if it has
            // passed.
            if (!db.IsActive || _tarefas.ContainsKey(db.Id)) continue;
            if (_proxima.TryGetValue(db.Id, out var quando) && quando > agora) continue;

            // Já agenda a próxima passada aqui, na thread do laço, antes da consulta existir.
            // Se a gente esperasse a consulta acabar para somar o intervalo, um banco lento
            // passaria a ser verificado muito mais devagar e "o intervalo" deixaria de ser verdade.
            _proxima[db.Id] = agora.AddSeconds(Math.Max(10, db.IntervalSeconds));

            var id = db.Id;
            // CancellationToken.None makes sure the task starts and reaches ExecutarSeguroAsync,
            // which absorbs cancellation itself.
            var tarefa = Task.Run(() => ExecutarSeguroAsync(id, ct), CancellationToken.None);
            _tarefas[id] = tarefa;
            // The removal runs when the task ends however it ends, so a failed check does not
            // block the monitor forever.
            _ = tarefa.ContinueWith(_ => _tarefas.TryRemove(id, out Task _), TaskScheduler.Default);
        }
    }

    private async Task ExecutarSeguroAsync(long id, CancellationToken ct)
    {
        try { await ExecutarAsync(id, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { /* banco apagado, grupo removido ou app fechando */ }
        catch { /* a consulta já tratou o erro; isto aqui só impede uma task de morrer calada */ }
    }

    private async Task ExecutarAsync(long id, CancellationToken ct)
    {
        using var monitorCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The entry is added before waiting on the semaphore, so a manual check queued behind the
        // limit still blocks a duplicate.
        if (!_emAndamento.TryAdd(id, monitorCts)) return; // já está rodando: "Verificar já" em cima do laço
        try
        {
            await _limite.WaitAsync(monitorCts.Token).ConfigureAwait(false);
            try
            {
                var cfg = await _repo.GetAsync(id, monitorCts.Token).ConfigureAwait(false);
                if (cfg is null || !cfg.IsActive) return; // apagado ou pausado enquanto esperava a vez

                var resultado = await _check.CheckAsync(cfg, _settings.Current.FailuresToRed, monitorCts.Token)
                                            .ConfigureAwait(false);
                // A cancel that lands after the query returned still discards the result instead
                // of saving it.
                if (monitorCts.IsCancellationRequested) return; // foi cortado entre a consulta e a gravação

                var quando = DateTime.Now;
                // Saving ignores the token so a result already accepted is written fully even if
                // shutdown starts now.
                await _repo.SaveCheckAsync(id, resultado, quando, CancellationToken.None).ConfigureAwait(false);
                if (_settings.Current.KeepHistory)
                    await _repo.AddLogAsync(id, resultado, quando, CancellationToken.None).ConfigureAwait(false);

                DbChecked?.Invoke(this, new DbCheckedEventArgs(id, cfg.Name, resultado, quando, cfg.LastStatus));
            }
            finally
            {
                _limite.Release();
            }
        }
        finally
        {
            // Removes only this run's own entry; the pair overload leaves a newer run's source
            // alone.
            _emAndamento.TryRemove(new KeyValuePair<long, CancellationTokenSource>(id, monitorCts));
        }
    }

    private async Task LimparHistoricoSeNecessarioAsync(CancellationToken ct)
    {
        // At most one purge per day; the first tick after startup always purges because the time
        // starts at MinValue.
        if (DateTime.Now - _ultimaLimpeza < TimeSpan.FromDays(1)) return;
        _ultimaLimpeza = DateTime.Now;
        // The timestamp is set before the purge, so a failing purge is not retried until the next
        // day.
        try { await _repo.PurgeLogsOlderThanAsync(RetencaoHistorico, ct).ConfigureAwait(false); }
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
        // Waits for scheduled checks so none write to the repository after disposal; their errors
        // are ignored.
        try { await Task.WhenAll(_tarefas.Values).ConfigureAwait(false); } catch { }
        cts.Dispose();
        _laco = null;
    }
}
