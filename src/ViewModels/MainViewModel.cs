/*
 * Two view models for a WPF monitoring window. MainViewModel loads the saved hosts and database
 * monitors, subscribes to settings, monitor and database events, and passes each handler's work
 * through NaUi before updating host items and recounting statuses across hosts and databases
 * together. A one-second DispatcherTimer rebuilds the countdown text from the monitor's next check
 * time. The topmost and compact preferences are saved whenever they change, except while
 * _aplicandoConfig is set. MemoryMonitorViewModel polls a memory probe on its own timer and raises
 * change notifications for every property derived from the latest reading.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Networmonitor.Models;
using Networmonitor.Services;

namespace Networmonitor.ViewModels;

/// <summary>
/// Janela principal: lista de hosts e bancos monitorados, contagens por status e a contagem
/// regressiva até a próxima verificação. O relógio atualiza essa contagem a cada segundo.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly HostRepository _hosts;
    private readonly SettingsService _settings;
    private readonly MonitorService _monitor;
    private readonly IDialogService _dialogos;
    /// <summary>
    /// Set while properties are being assigned from stored or incoming settings, so the change
    /// handlers skip saving; without it, loading would write the same values straight back.
    /// </summary>
    private bool _aplicandoConfig;
    /// <summary>
    /// This tick only refreshes the countdown text; the status counts are recomputed by events
    /// instead.
    /// </summary>
    private readonly DispatcherTimer _relogio = new() { Interval = TimeSpan.FromSeconds(1) };

    public ObservableCollection<HostItemViewModel> Hosts { get; } = new();

    public MemoryMonitorViewModel Memoria { get; }

    [ObservableProperty]
    private int _selectedTab;

    [ObservableProperty]
    private bool _alwaysOnTop;

    [ObservableProperty]
    private bool _isCompact;

    [ObservableProperty]
    private int _okCount;

    [ObservableProperty]
    private int _warningCount;

    [ObservableProperty]
    private int _downCount;

    [ObservableProperty]
    private int _inactiveCount;

    [ObservableProperty]
    private string _newAddress = "";

    [ObservableProperty]
    private string _errorMessage = "";

    [ObservableProperty]
    private string _nextCheckText = "Verificando…";

    public bool HasError => ErrorMessage.Length > 0;

    public MainViewModel(
        HostRepository hosts,
        SettingsService settings,
        MonitorService monitor,
        IDialogService dialogos,
        DbMonitorsViewModel databases,
        MemoryMonitorViewModel memoria)
    {
        _hosts = hosts;
        _settings = settings;
        _monitor = monitor;
        _dialogos = dialogos;
        Databases = databases;
        Memoria = memoria;

        _relogio.Tick += (_, _) => AtualizarContagem();
    }

    public DbMonitorsViewModel Databases { get; }

    // ------------------------------------------------------- persistência das preferências

    partial void OnErrorMessageChanged(string value) =>
        OnPropertyChanged(nameof(HasError));

    /// <summary>
    /// The save runs without being awaited, so SalvarSempreNoTopoAsync catches its own failures and
    /// reports them through ErrorMessage.
    /// </summary>
    partial void OnAlwaysOnTopChanged(bool value)
    {
        if (_aplicandoConfig)
            return;

        _ = SalvarSempreNoTopoAsync(value);
    }

    partial void OnIsCompactChanged(bool value)
    {
        if (_aplicandoConfig)
            return;

        _ = SalvarCompactoAsync(value);
    }

    private async Task SalvarSempreNoTopoAsync(bool valor)
    {
        try
        {
            // The with-expression copies the current settings and changes only AlwaysOnTop, so
            // CompactMode keeps whatever value is stored.
            await _settings.SaveAsync(_settings.Current with { AlwaysOnTop = valor });
        }
        catch (Exception ex)
        {
            ErrorMessage = "Não foi possível salvar: " + ex.Message;
        }
    }

    private async Task SalvarCompactoAsync(bool valor)
    {
        try
        {
            await _settings.SaveAsync(_settings.Current with { CompactMode = valor });
        }
        catch (Exception ex)
        {
            ErrorMessage = "Não foi possível salvar: " + ex.Message;
        }
    }

    public async Task InitializeAsync()
    {
        // The flag surrounds both assignments so that applying the stored values raises no save.
        _aplicandoConfig = true;
        AlwaysOnTop = _settings.Current.AlwaysOnTop;
        IsCompact = _settings.Current.CompactMode;
        _aplicandoConfig = false;

        // Each stored host becomes an item that receives this view model, which the item actions
        // further down depend on.
        foreach (var salvo in await _hosts.GetAllAsync())
            Hosts.Add(new HostItemViewModel(this, salvo));

        await Databases.InitializeAsync();
        // Counts are computed once both hosts and databases are loaded, before any event can
        // change them.
        Recontar();

        // Subscriptions come after the list is filled, and the clock, memory and monitor start
        // last, so the first events find the list and counts ready.
        _settings.Changed += AoMudarConfiguracao;
        _monitor.HostChecked += AoVerificarHost;
        _monitor.CycleStarted += AoMudarCiclo;
        _monitor.CycleCompleted += AoMudarCiclo;
        Databases.StatusesChanged += AoMudarBancos;

        _relogio.Start();
        Memoria.Start();
        _monitor.Start();
    }

    private static void NaUi(Action acao) => Ui.NaUi(acao);

    // ------------------------------------------------------------------- eventos

    private void AoMudarBancos(object? sender, EventArgs e) =>
        NaUi(Recontar);

    private void AoMudarConfiguracao(object? sender, AppSettings cfg) =>
        NaUi(() =>
        {
            // Veio de fora, e não de um botão da tela: aplica sem gravar de volta.
            _aplicandoConfig = true;
            // Only AlwaysOnTop follows external changes; IsCompact is left as it is.
            AlwaysOnTop = cfg.AlwaysOnTop;
            _aplicandoConfig = false;
        });

    private void AoVerificarHost(object? sender, HostCheckedEventArgs e) =>
        NaUi(() =>
        {
            var host = Hosts.FirstOrDefault(h => h.Id == e.HostId);
            // Results for hosts no longer in the list or marked inactive are dropped, so a check
            // that ends after removal or deactivation cannot overwrite that state.
            if (host is null || !host.IsActive)
                return;

            host.Aplicar(e.Result, e.CheckedAt);

            Recontar();
        });

    private void AoMudarCiclo(object? sender, EventArgs e) =>
        NaUi(AtualizarContagem);

    // --------------------------------------------------------------- contagens e relógio

    private void Recontar()
    {
        // One tally covers hosts and databases together: three Online hosts plus one SemAcesso
        // database give OkCount 3 and DownCount 1. A status outside the four counted values adds
        // to none of them.
        var statuses = Hosts.Select(h => h.Status)
            .Concat(Databases.Statuses)
            .ToList();

        OkCount = statuses.Count(s => s == HostStatus.Online);
        WarningCount = statuses.Count(s => s == HostStatus.Atencao);
        DownCount = statuses.Count(s => s == HostStatus.SemAcesso);
        InactiveCount = statuses.Count(s => s == HostStatus.Inativo);
    }

    private void AtualizarContagem()
    {
        var prox = _monitor.NextCheckAt;
        // A countdown is shown only while no cycle is running and a next time is known; otherwise
        // the text says the check is in progress.
        if (!_monitor.IsCycleRunning && prox is not null)
        {
            var falta = prox.Value - DateTime.Now;
            // Once the scheduled time has passed, the text stays at 00:00 instead of showing
            // negative values.
            if (falta < TimeSpan.Zero)
                falta = TimeSpan.Zero;

            // With 125 seconds left, TotalMinutes is about 2.08 and is truncated to 2, Seconds is
            // 5, giving 02:05. Minutes are not wrapped into hours, so 75 minutes shows as 75:00.
            NextCheckText = $"Próxima verificação em {(int)falta.TotalMinutes:00}:{falta.Seconds:00}";
        }
        else
        {
            NextCheckText = "Verificando…";
        }
    }

    // -------------------------------------------------------------- comandos simples

    [RelayCommand]
    private async Task AddAsync()
    {
        // Clears any earlier message first, so a successful add leaves nothing stale.
        ErrorMessage = "";

        var analisado = AddressParser.Parse(NewAddress);
        if (!analisado.Success)
        {
            ErrorMessage = analisado.Error!;
            return;
        }

        // The repository can still refuse a parsed address; its error is shown and the list stays
        // unchanged.
        var salvo = await _hosts.AddAsync(analisado.Address!);
        if (!salvo.Success)
        {
            ErrorMessage = salvo.Error!;
            return;
        }

        var nova = new HostItemViewModel(this, salvo.Host!);
        Hosts.Add(nova);
        NewAddress = "";
        Recontar();

        // Checks the new host at once instead of waiting for the next cycle; the result arrives
        // later through HostChecked.
        _ = _monitor.CheckHostNowAsync(nova.Id);
    }

    [RelayCommand]
    private void CheckNow()
    {
        _monitor.CheckNow();
        Databases.CheckAllNow();
        // The text changes immediately rather than waiting for the clock or CycleStarted.
        NextCheckText = "Verificando…";
    }

    [RelayCommand]
    private void OpenSettings()
    {
        _dialogos.MostrarConfiguracoes();
    }

    [RelayCommand]
    private void ToggleTopmost()
    {
        // The toggle goes through OnAlwaysOnTopChanged, which saves the new value because the flag
        // is clear here.
        AlwaysOnTop = !AlwaysOnTop;
    }

    [RelayCommand]
    private void ToggleCompact()
    {
        IsCompact = !IsCompact;
    }

    // ---------------------------------------------------------- ações de item da lista

    internal async Task RemoverAsync(HostItemViewModel item)
    {
        // A refused confirmation leaves the monitor, repository and list untouched.
        if (!_dialogos.Confirmar($"Remover \"{item.Address}\" da lista?"))
            return;

        // Any pending check is cancelled before the host is deleted.
        _monitor.CancelHost(item.Id);
        await _hosts.RemoveAsync(item.Id);
        Hosts.Remove(item);
        Recontar();
    }

    internal async Task EditarAsync(HostItemViewModel item)
    {
        var novoTexto = _dialogos.PedirEndereco(item.Address);
        // Null means the address dialog was cancelled.
        if (novoTexto is null)
            return;

        var analisado = AddressParser.Parse(novoTexto);
        if (!analisado.Success)
        {
            _dialogos.MostrarErro(analisado.Error!);
            return;
        }

        // The check for the old address is cancelled before the update, so its result is not
        // applied to the new address.
        _monitor.CancelHost(item.Id);
        var salvo = await _hosts.UpdateAddressAsync(item.Id, analisado.Address!);
        if (!salvo.Success)
        {
            _dialogos.MostrarErro(salvo.Error!);
            return;
        }

        // After an edit, an inactive host shows as inactive and an active one waits for the
        // immediate check queued below.
        item.Aplicar(salvo.Host!);
        if (!salvo.Host!.IsActive)
        {
            item.DefinirInativo();
        }
        else
        {
            item.DefinirAguardando();
        }

        Recontar();

        if (salvo.Host!.IsActive)
            _ = _monitor.CheckHostNowAsync(item.Id);
    }

    internal void VerificarAgoraItem(HostItemViewModel item)
    {
        // Inactive items are never checked on demand.
        if (!item.IsActive)
            return;

        _ = _monitor.CheckHostNowAsync(item.Id);
    }

    internal async Task AlternarAtivoAsync(HostItemViewModel item, bool ativo)
    {
        try
        {
            // The item state and counts change before persisting, so the screen reacts at once; if
            // saving or checking throws, only ErrorMessage reports it.
            if (ativo)
            {
                item.DefinirAguardando();
            }
            else
            {
                _monitor.CancelHost(item.Id);
                item.DefinirInativo();
            }

            Recontar();

            await _hosts.SetActiveAsync(item.Id, ativo);

            // Awaited here, unlike the other immediate checks, so a failure also reaches the catch
            // below.
            if (ativo)
                await _monitor.CheckHostNowAsync(item.Id);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Não foi possível salvar: " + ex.Message;
        }
    }

    /// <summary>
    /// Removes the same handlers InitializeAsync added, stops the clock, and disposes the database
    /// and memory view models that were passed in.
    /// </summary>
    public void Dispose()
    {
        _relogio.Stop();
        _settings.Changed -= AoMudarConfiguracao;
        _monitor.HostChecked -= AoVerificarHost;
        _monitor.CycleStarted -= AoMudarCiclo;
        _monitor.CycleCompleted -= AoMudarCiclo;
        Databases.StatusesChanged -= AoMudarBancos;
        Databases.Dispose();
        Memoria.Dispose();
    }
}

// -------------------------------------------------- memória

public sealed partial class MemoryMonitorViewModel : ObservableObject, IDisposable
{
    private readonly IMemoryProbe _probe;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Starts as Indisponivel so the text properties have values before the first reading.
    /// </summary>
    private MemorySnapshot _atual = MemorySnapshot.Indisponivel;

    public static readonly TimeSpan Intervalo = TimeSpan.FromSeconds(2);

    public MemoryMonitorViewModel(IMemoryProbe probe)
    {
        _probe = probe;
    }

    public string UsadaTexto => _atual.UsadaTexto;
    public string DisponivelTexto => _atual.DisponivelTexto;
    public string TotalTexto => _atual.TotalTexto;
    public string RodapeTextoLongo => _atual.RodapeTextoLongo;
    public string RodapeTextoCurto => _atual.RodapeTextoCurto;
    public string RodapeDica => _atual.RodapeDica;

    /// <summary>Escolhe entre o texto curto e o longo do rodapé.</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _usarTextoCurto;

    /// <summary>
    /// Depends on UsarTextoCurto as well as the reading, so OnUsarTextoCurtoChanged raises it
    /// separately.
    /// </summary>
    public string RodapeTexto => UsarTextoCurto ? RodapeTextoCurto : RodapeTextoLongo;
    public double Fracao => _atual.Fracao;
    public MemoryLevel Nivel => _atual.Nivel;

    /// <summary>As propriedades que mudam a cada leitura.</summary>
    private static readonly string[] NomesDeTexto =
    {
        nameof(UsadaTexto), nameof(DisponivelTexto), nameof(TotalTexto),
        nameof(RodapeTextoLongo), nameof(RodapeTextoCurto), nameof(RodapeTexto),
        nameof(RodapeDica), nameof(Fracao), nameof(Nivel),
    };

    partial void OnUsarTextoCurtoChanged(bool value) =>
        OnPropertyChanged(nameof(RodapeTexto));

    /// <summary>Faz uma leitura imediata e passa a ler a cada <see cref="Intervalo"/>.</summary>
    public void Start()
    {
        // A second call does nothing; _timer exists only between Start and Dispose.
        if (_timer is not null)
            return;

        // Reads immediately so values appear without waiting for the first interval.
        Atualizar();

        _timer = new DispatcherTimer { Interval = Intervalo };
        _timer.Tick += (_, _) => Atualizar();
        _timer.Start();
    }

    /// <summary>Lê a memória agora; uma falha de leitura vira <see cref="MemorySnapshot.Indisponivel"/>.</summary>
    public void Atualizar()
    {
        MemorySnapshot lida;
        try
        {
            // Any exception from reading or calculating becomes Indisponivel, so the timer keeps
            // ticking after a failed reading.
            lida = MemorySnapshot.Calcular(_probe.Read());
        }
        catch (Exception)
        {
            lida = MemorySnapshot.Indisponivel;
        }

        // The snapshot is replaced before notifying, so bindings read the new values.
        _atual = lida;
        foreach (var nome in NomesDeTexto)
            OnPropertyChanged(nome);
    }

    public void Dispose()
    {
        // Disposing before Start does nothing; because _timer is cleared, a later Start creates a
        // new timer.
        if (_timer is null)
            return;

        _timer.Stop();
        _timer = null;
    }
}
