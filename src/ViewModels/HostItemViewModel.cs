/*
 * Holds the display state of one monitored host in the list and routes user actions back to the
 * owning MainViewModel. The constructor copies the Id and loads the stored host through Aplicar.
 * Later, Aplicar with a CheckResult overwrites the status after a check, and DefinirInativo or
 * DefinirAguardando reset it to fixed placeholder states. Changing IsActive updates the UI first,
 * then hands the new value to the owner.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Networmonitor.Models;

namespace Networmonitor.ViewModels;

/// <summary>
/// Item de servidor exibido na lista. Mostra o status da última checagem e o interruptor
/// de checagem automática (Ativo).
/// </summary>
public sealed partial class HostItemViewModel : ObservableObject
{
    private readonly MainViewModel _dono;
    private bool _ativo;

    public HostItemViewModel(MainViewModel dono, MonitoredHost host)
    {
        _dono = dono;
        Id = host.Id;
        Aplicar(host);
        // Each command passes this item to the owner, which does the actual work for it.
        RemoveCommand = new AsyncRelayCommand(() => _dono.RemoverAsync(this));
        EditCommand = new AsyncRelayCommand(() => _dono.EditarAsync(this));
        CheckNowCommand = new RelayCommand(() => _dono.VerificarAgoraItem(this));
    }

    public long Id { get; }

    public IAsyncRelayCommand RemoveCommand { get; }
    public IAsyncRelayCommand EditCommand { get; }
    public IRelayCommand CheckNowCommand { get; }

    /// <summary>Checagem automática do servidor.</summary>
    public bool IsActive
    {
        get => _ativo;
        set
        {
            // Setting the same value again neither raises PropertyChanged nor calls the owner a
            // second time.
            if (_ativo == value) return;
            _ativo = value;
            OnPropertyChanged();
            // The returned task is discarded, so the setter does not wait for it, and any failure
            // is not seen here.
            _ = _dono.AlternarAtivoAsync(this, value);
        }
    }

    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _checkDescription = "";
    [ObservableProperty] private HostStatus _status;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _statusDetail = "";
    [ObservableProperty] private string _latencyText = "—";
    [ObservableProperty] private string _lastCheckText = "—";

    /// <summary>Aplica o estado persistido (vindo do banco).</summary>
    public void Aplicar(MonitoredHost host)
    {
        Address = host.Address;
        CheckDescription = host.ToParsed().CheckDescription;
        // Writes the field rather than IsActive, so loading stored data never triggers
        // AlternarAtivoAsync. The next line raises the notification by hand.
        _ativo = host.IsActive;
        OnPropertyChanged(nameof(IsActive));

        // An inactive host ignores the stored status and latency. LastCheckText takes the stored
        // time either way, so the time of the last check stays visible.
        LastCheckText = FormatarData(host.LastCheckAt);
        if (!host.IsActive)
        {
            DefinirInativo();
            return;
        }

        Status = host.LastStatus;
        StatusText = TextoPadrao(host.LastStatus);
        StatusDetail = "";
        LatencyText = host.LastLatencyMs is long ms ? $"{ms} ms" : "—";
    }

    /// <summary>Aplica o resultado de uma checagem recém-feita.</summary>
    public void Aplicar(CheckResult r, DateTime quando)
    {
        Status = r.Status;
        StatusText = r.Status switch
        {
            HostStatus.Atencao => r.Reason,
            HostStatus.SemAcesso => r.Reason.Split(" (")[0],   // só o texto antes de " ("
            _ => TextoPadrao(r.Status),
        };
        StatusDetail = r.Reason;
        LatencyText = r.LatencyMs is long ms ? $"{ms} ms" : "—";
        LastCheckText = FormatarData(quando);
    }

    public void DefinirInativo()
    {
        Status = HostStatus.Inativo;
        StatusText = TextoPadrao(HostStatus.Inativo);
        StatusDetail = "";
        LatencyText = "—";
    }

    public void DefinirAguardando()
    {
        Status = HostStatus.Desconhecido;
        StatusText = TextoPadrao(HostStatus.Desconhecido);
        StatusDetail = "";
        LatencyText = "—";
    }

    private static string TextoPadrao(HostStatus s) => s switch
    {
        HostStatus.Online => "Online",
        HostStatus.Atencao => "Atenção",
        HostStatus.SemAcesso => "Sem acesso",
        HostStatus.Inativo => "Inativo",
        _ => "Verificando…",
    };

    /// <summary>
    /// A null time, meaning the host has never been checked, shows "—".
    /// </summary>
    private static string FormatarData(DateTime? d) =>
        d?.ToString("dd/MM/yyyy HH:mm:ss") ?? "—";
}
