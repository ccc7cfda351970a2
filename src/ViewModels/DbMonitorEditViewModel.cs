/*
 * Backs a form that creates or edits a database monitor, keeping every numeric field as text.
 * LoadAsync fills the fields from the repository or from defaults. It sets _carregando while
 * filling so the provider-change hook leaves the port alone. Montar parses the texts, protects the
 * password, builds a DbMonitorConfig and runs DbMonitorValidator; both SaveAsync and TestAsync go
 * through it first. SaveAsync updates or adds depending on whether a config was loaded, then
 * raises CloseRequested with true, while Cancel raises it with false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Networmonitor.Models;
using Networmonitor.Services;

namespace Networmonitor.ViewModels;

/// <summary>
/// Formulário para criar ou editar um monitor de banco. Os campos numéricos ficam como texto para
/// que o validador possa apontar o que está errado.
/// </summary>
public sealed partial class DbMonitorEditViewModel : ObservableObject
{
    private readonly DbMonitorRepository _repo;
    private readonly DbCheckService _check;
    private readonly ISecretProtector _protector;

    /// <summary>
    /// Config loaded for editing, or null for a new entry. It decides IsEdit, supplies the Id,
    /// Position and IsActive kept on save, and supplies the stored password that TestAsync reuses.
    /// </summary>
    private DbMonitorConfig? _original;
    /// <summary>
    /// True only while LoadAsync is filling fields, so OnProviderChanged does not overwrite the
    /// port being loaded.
    /// </summary>
    private bool _carregando;
    /// <summary>
    /// Last provider seen by OnProviderChanged. It starts at the same value as the Provider field,
    /// so the first change compares the port against PostgreSql's default.
    /// </summary>
    private DbProvider _provedorAnterior = DbProvider.PostgreSql;

    public DbMonitorEditViewModel(DbMonitorRepository repo, DbCheckService check, ISecretProtector protetor)
    {
        _repo = repo;
        _check = check;
        _protector = protetor;
        Providers = DbProviderInfo.Visiveis;
    }

    /// <summary>Pede o fechamento da janela; o booleano indica se a hospedagem deve reconciliar as sondas.</summary>
    public event EventHandler<bool>? CloseRequested;

    /// <summary>Identificador gerado no banco após salvar um cadastro novo.</summary>
    public long? SavedId { get; private set; }

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private DbProvider _provider = DbProvider.PostgreSql;
    [ObservableProperty] private string _host = "";
    [ObservableProperty] private string _portText = "";
    [ObservableProperty] private string _database = "";
    [ObservableProperty] private string _userName = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private DbMonitorMode _mode = DbMonitorMode.Connection;
    [ObservableProperty] private string _script = "";
    [ObservableProperty] private string _intervalText = "";
    [ObservableProperty] private string _timeoutText = "";
    [ObservableProperty] private ThresholdDirection _direction = ThresholdDirection.Above;
    [ObservableProperty] private string _warnText = "";
    [ObservableProperty] private string _critText = "";

    [ObservableProperty] private string _errorMessage = "";

    [ObservableProperty] private string _testResult = "";
    [ObservableProperty] private HostStatus _testStatus = HostStatus.Desconhecido;
    [ObservableProperty] private bool _isTesting;

    /// <summary>Provedores disponíveis para a caixa de escolha.</summary>
    public IReadOnlyList<DbProvider> Providers { get; }

    public string ProviderName(DbProvider provider) => DbProviderInfo.Nome(provider);

    public bool HasError => ErrorMessage.Length > 0;

    public bool IsEdit => _original is not null;

    public string Title => IsEdit ? "Editar monitor" : "Novo monitor de banco";

    public string PasswordHint => IsEdit ? "Deixe em branco para manter a senha atual" : "";

    public bool ShowScript => Mode != DbMonitorMode.Connection;

    public bool ShowThresholds => Mode == DbMonitorMode.Count;

    /// <summary>Preenche a tela com um cadastro existente, ou com os padrões se o identificador não existir.</summary>
    public async Task LoadAsync(long? id)
    {
        ErrorMessage = "";
        _carregando = true;
        try
        {
            // A null id skips the repository and goes straight to defaults without an error
            // message.
            var cfg = id is null ? null : await _repo.GetAsync(id.Value);
            // Set before filling, so IsEdit already reflects the loaded entry when the
            // notifications below fire.
            _original = cfg;
            if (cfg is null)
            {
                AplicarPadroes();
                if (id is not null) ErrorMessage = "Monitor não encontrado.";
            }
            else
            {
                PreencherDe(cfg);
            }
        }
        finally
        {
            // Reset in finally so a repository exception does not leave the port hook disabled;
            // that exception still propagates and skips the notifications below.
            _carregando = false;
        }
        // IsEdit, Title and PasswordHint derive from _original, which raises no change events, so
        // they must be announced by hand after loading.
        OnPropertyChanged(nameof(IsEdit));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(PasswordHint));
    }

    private void AplicarPadroes()
    {
        Name = "";
        Provider = DbProvider.PostgreSql;
        Host = "";
        PortText = DbProviderInfo.PortaPadrao(DbProvider.PostgreSql).ToString(CultureInfo.InvariantCulture);
        Database = "";
        UserName = "";
        Password = "";
        Mode = DbMonitorMode.Connection;
        Script = "";
        IntervalText = "60";
        TimeoutText = "15";
        Direction = ThresholdDirection.Above;
        WarnText = "";
        CritText = "";
        TestResult = "";
        TestStatus = HostStatus.Desconhecido;
    }

    private void PreencherDe(DbMonitorConfig cfg)
    {
        Name = cfg.Name;
        Provider = cfg.Provider;
        Host = cfg.Host;
        PortText = cfg.Port.ToString(CultureInfo.InvariantCulture);
        Database = cfg.Database;
        UserName = cfg.UserName;
        // The stored password is never shown; it stays in _original.PasswordProtected, and a blank
        // field in edit mode means keep it.
        Password = "";
        Mode = cfg.Mode;
        Script = cfg.Script;
        IntervalText = cfg.IntervalSeconds.ToString(CultureInfo.InvariantCulture);
        TimeoutText = cfg.TimeoutSeconds.ToString(CultureInfo.InvariantCulture);
        Direction = cfg.Direction;
        // A missing threshold becomes empty text, which Opcional turns back into null on save.
        WarnText = cfg.WarnThreshold?.ToString(CultureInfo.InvariantCulture) ?? "";
        CritText = cfg.CritThreshold?.ToString(CultureInfo.InvariantCulture) ?? "";
        TestResult = "";
        TestStatus = HostStatus.Desconhecido;
    }

    /// <summary>Monta a configuração a partir do formulário (a senha é protegida aqui).</summary>
    public (DbMonitorConfig? Config, IReadOnlyList<string> Errors) Montar()
    {
        var erros = new List<string>();
        // Every field is parsed before returning, so the user sees all parse errors together; a
        // failed parse yields a placeholder 0 that is never used.
        int porta = Inteiro(PortText, "Porta", erros);
        int intervalo = Inteiro(IntervalText, "Intervalo", erros);
        int tempoLimite = Inteiro(TimeoutText, "Tempo limite", erros);
        long? aviso = Opcional(WarnText, "Aviso", erros);
        long? critico = Opcional(CritText, "Crítico", erros);
        if (erros.Count > 0) return (null, erros);

        string senhaProtegida;
        try
        {
            // Em edição, senha em branco mantém a que já está gravada (nunca é exposta em tela).
            senhaProtegida = IsEdit && Password.Length == 0 ? "" : _protector.Protect(Password);
        }
        catch (Exception ex)
        {
            // A protector failure is reported as the only error instead of being thrown to the
            // caller.
            return (null, new List<string> { "Não foi possível proteger a senha: " + ex.Message });
        }

        // A new entry gets Id 0, Position 0 and IsActive true; an edit keeps its Position and
        // IsActive. The Script is dropped in Connection mode.
        var cfg = new DbMonitorConfig
        {
            Id = _original?.Id ?? 0,
            Name = Name.Trim(),
            Provider = Provider,
            Host = Host.Trim(),
            Port = porta,
            Database = Database.Trim(),
            UserName = UserName.Trim(),
            PasswordProtected = senhaProtegida,
            Mode = Mode,
            Script = Mode == DbMonitorMode.Connection ? "" : Script.Trim(),
            IntervalSeconds = intervalo,
            TimeoutSeconds = tempoLimite,
            Direction = Direction,
            WarnThreshold = aviso,
            CritThreshold = critico,
            Position = _original?.Position ?? 0,
            IsActive = _original?.IsActive ?? true,
        };

        // Validator errors replace the config with null; on success the error list is an empty
        // array.
        var validos = DbMonitorValidator.Validar(cfg);
        return validos.Count > 0 ? (null, validos) : (cfg, Array.Empty<string>());
    }

    private static int Inteiro(string? texto, string campo, List<string> erros)
    {
        // For example, " 42 " parses to 42, while "4.2" or "" adds "Porta: informe um número
        // inteiro." and returns 0.
        if (int.TryParse(texto?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var valor))
            return valor;
        erros.Add($"{campo}: informe um número inteiro.");
        return 0;
    }

    private static long? Opcional(string? texto, string campo, List<string> erros)
    {
        // Blank or whitespace-only text means no threshold and adds no error.
        if (string.IsNullOrWhiteSpace(texto)) return null;
        if (long.TryParse(texto.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var valor))
            return valor;
        erros.Add($"{campo}: informe um número inteiro ou deixe em branco.");
        return null;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        ErrorMessage = "";
        var (cfg, erros) = Montar();
        // Errors are shown one per line.
        if (cfg is null) { ErrorMessage = string.Join(Environment.NewLine, erros); return; }
        try
        {
            // The repository result carries either the saved Config or an Error text; a null
            // Config is treated as failure.
            var salvo = IsEdit ? await _repo.UpdateAsync(cfg) : await _repo.AddAsync(cfg);
            if (salvo.Config is null)
            {
                ErrorMessage = salvo.Error ?? "Não foi possível salvar.";
                return;
            }
            SavedId = salvo.Config.Id;
            // True tells the host window that probes need reconciling; SavedId is set first so the
            // listener can read it.
            CloseRequested?.Invoke(this, true);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Não foi possível salvar: " + ex.Message;
        }
    }

    /// <summary>Roda a verificação na hora com o que está na tela, sem gravar nada.</summary>
    [RelayCommand]
    private async Task TestAsync()
    {
        // Ignores repeated clicks while a test is still running.
        if (IsTesting) return;
        var (cfg, erros) = Montar();
        if (cfg is null) { ErrorMessage = string.Join(Environment.NewLine, erros); return; }
        ErrorMessage = "";
        // Editando sem retipar a senha, o teste segue com a que já está gravada.
        if (_original is not null && Password.Length == 0)
            cfg = cfg with { PasswordProtected = _original.PasswordProtected };
        string nota = "";
        if (cfg.Mode == DbMonitorMode.Execute)
        {
            // Execute mode is tested as a plain connection so the script is not run, and the note
            // explains this in the result.
            cfg = cfg with { Mode = DbMonitorMode.Connection };
            nota = " (no modo Script o teste só verifica a conexão)";
        }
        IsTesting = true;
        TestStatus = HostStatus.Desconhecido;
        TestResult = "Testando…";
        try
        {
            // Allows five seconds beyond the configured timeout, for example 15 s gives 20 s,
            // before the check is cancelled.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(cfg.TimeoutSeconds + 5));
            // The check receives a copy with Id 0.
            var resultado = await _check.CheckAsync(cfg with { Id = 0 }, 1, cts.Token);
            TestStatus = resultado.Status;
            TestResult = (resultado.LatencyMs is { } ms
                ? $"{resultado.Message} — {ms} ms"
                : resultado.Message) + nota;
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation by the timer above, is shown as SemAcesso with
            // the exception text.
            TestStatus = HostStatus.SemAcesso;
            TestResult = ex.Message + nota;
        }
        finally
        {
            // Cleared in finally so the guard at the top never stays stuck.
            IsTesting = false;
        }
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);

    partial void OnProviderChanged(DbProvider value)
    {
        // The previous provider is recorded even while loading, so later changes compare against
        // the loaded provider's default port.
        var anterior = _provedorAnterior;
        _provedorAnterior = value;
        if (_carregando) return;
        // Troca da porta junto, mas só se ela ainda estava na do provedor anterior.
        var padraoAnterior = DbProviderInfo.PortaPadrao(anterior).ToString(CultureInfo.InvariantCulture);
        // The port follows the provider only if it was blank or still equal to the old provider's
        // default; a custom port the user typed is kept.
        if (string.IsNullOrWhiteSpace(PortText) || PortText.Trim() == padraoAnterior)
            PortText = DbProviderInfo.PortaPadrao(value).ToString(CultureInfo.InvariantCulture);
    }

    partial void OnModeChanged(DbMonitorMode value)
    {
        // Both visibility flags derive from Mode, so they are announced whenever Mode changes.
        OnPropertyChanged(nameof(ShowScript));
        OnPropertyChanged(nameof(ShowThresholds));
    }

    /// <summary>
    /// HasError derives from ErrorMessage and would otherwise never notify the view.
    /// </summary>
    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));
}
