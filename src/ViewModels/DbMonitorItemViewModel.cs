/*
 * Holds the display state of one database monitor card, filled either from a stored config
 * (`Aplicar(DbMonitorConfig)`) or from a live check result (`Aplicar(DbCheckResult, DateTime)`).
 * Every user action on the card is forwarded to the owning list view model, which does the
 * persistence and scheduling. Status messages are reduced to a short pill text by `TextoDoEstado`,
 * which strips any trailing "(N/máx)" counter and sorts failures into a few categories.
 */
using System;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Networmonitor.Models;
using System.Globalization;

namespace Networmonitor.ViewModels
{
    /// <summary>
    /// Cartão de um monitor de banco na lista — estado calculado pela varredura (se estiver
    /// ativo), mesma ideia do <see cref="MonitorItemViewModel"/> do monitor de internet, com o
    /// painel de conexão com o banco no lugar dos testes HTTP.
    /// </summary>
    public sealed partial class DbMonitorItemViewModel : ObservableObject
    {
        /// <summary>
        /// Owning list; the commands and the `IsActive` setter call back into it, passing this
        /// card.
        /// </summary>
        private readonly DbMonitorsViewModel _dono;
        private bool _ativo;

        public DbMonitorItemViewModel(DbMonitorsViewModel dono, DbMonitorConfig cfg)
        {
            _dono = dono;
            Id = cfg.Id;
            RemoveCommand = new AsyncRelayCommand(() => _dono.RemoverAsync(this));
            EditCommand = new AsyncRelayCommand(() => _dono.EditarAsync(this));
            CheckNowCommand = new RelayCommand(() => _dono.VerificarAgoraItem(this));
            // Runs after the commands exist so the card starts out showing the stored state.
            Aplicar(cfg);
        }

        /// <summary>
        /// Matches the card to the repository record and to `DbChecked` events by `MonitorId`.
        /// </summary>
        public long Id { get; }

        [ObservableProperty] private string _name = "";
        [ObservableProperty] private string _summary = "";
        [ObservableProperty] private HostStatus _status;
        [ObservableProperty] private string _statusText = "";
        [ObservableProperty] private string _statusDetail = "";
        [ObservableProperty] private string _valueText = "—";
        [ObservableProperty] private string _latencyText = "—";
        [ObservableProperty] private string _lastCheckText = "—";

        public IAsyncRelayCommand RemoveCommand { get; }
        public IAsyncRelayCommand EditCommand { get; }
        public IRelayCommand CheckNowCommand { get; }

        public bool IsActive
        {
            get => _ativo;
            set
            {
                // Skipping unchanged values keeps a repeated binding write from saving and
                // rescheduling again.
                if (_ativo == value) return;
                _ativo = value;
                OnPropertyChanged();
                // The task is discarded; `AlternarAtivoAsync` catches its own errors and shows
                // them in the owner's `ErrorMessage`.
                _ = _dono.AlternarAtivoAsync(this, value);
            }
        }

        public void Aplicar(DbMonitorConfig cfg)
        {
            Name = cfg.Name;
            Summary = cfg.Resumo;
            // Sets the field directly so loading a config does not go through the setter and
            // trigger a save and reschedule.
            _ativo = cfg.IsActive;
            OnPropertyChanged(nameof(IsActive));
            // An inactive monitor shows no stored result but the time of its last check: its last
            // status, value and latency are ignored until it is switched back on.
            LastCheckText = FormatarData(cfg.LastCheckAt);
            if (!cfg.IsActive) { DefinirInativo(); return; }
            Status = cfg.LastStatus;
            StatusText = TextoDoEstado(cfg.LastStatus, cfg.LastMessage);
            StatusDetail = cfg.LastMessage;
            // Invariant culture keeps the value's formatting independent of the machine's locale;
            // a missing value shows "—".
            ValueText = cfg.LastValue?.ToString(CultureInfo.InvariantCulture) ?? "—";
            LatencyText = cfg.LastLatencyMs is { } lat ? $"{lat} ms" : "—";
        }

        /// <summary>
        /// Does not check `IsActive`; the owner drops results for inactive cards before calling
        /// this.
        /// </summary>
        public void Aplicar(DbCheckResult r, DateTime quando)
        {
            Status = r.Status;
            StatusText = TextoDoEstado(r.Status, r.Message);
            StatusDetail = r.Message;
            ValueText = r.Value?.ToString(CultureInfo.InvariantCulture) ?? "—";
            LatencyText = r.LatencyMs is { } lat ? $"{lat} ms" : "—";
            LastCheckText = FormatarData(quando);
        }

        public void DefinirInativo()
        {
            Status = HostStatus.Inativo;
            StatusText = TextoDoEstado(HostStatus.Inativo, "");
            StatusDetail = "";
            ValueText = "—";
            LatencyText = "—";
        }

        public void DefinirAguardando()
        {
            // `Desconhecido` falls to the default arm of `TextoDoEstado`, so the pill reads
            // "Verificando…" until a result arrives.
            Status = HostStatus.Desconhecido;
            StatusText = TextoDoEstado(HostStatus.Desconhecido, "");
            StatusDetail = "";
            ValueText = "—";
            LatencyText = "—";
        }

        /// <summary>Mesma regra de pílula do monitor de internet: tratamento por categoria,
        /// valor em destaque quando há, senão o motivo resumido.</summary>
        private static string TextoDoEstado(HostStatus status, string mensagem) => status switch
        {
            HostStatus.Online => "Online",
            HostStatus.Atencao => EhValor(mensagem) ? mensagem : PilulaDeFalha(mensagem),
            HostStatus.SemAcesso => EhValor(mensagem) ? SemSufixo(mensagem) : PilulaDeFalha(mensagem),
            HostStatus.Inativo => "Inativo",
            _ => "Verificando…",
        };

        private static string PilulaDeFalha(string mensagem)
        {
            // Only failure text reaches here. For example, "Não foi possível conectar ao servidor
            // (1/3)" loses its suffix, then matches `PrefixoConexao` and becomes "Sem conexão".
            var semSufixo = SemSufixo(mensagem);
            if (semSufixo.StartsWith(PrefixoConexao, StringComparison.Ordinal))
                return "Sem conexão";
            // Exact comparison after the counter is removed, so any extra wording falls through to
            // the generic pill.
            if (semSufixo == "Usuário ou senha inválidos.") return "Falha de acesso";
            if (semSufixo.StartsWith("Tempo limite", StringComparison.Ordinal)) return "Tempo limite";
            return "Falha na verificação";
        }

        private const string PrefixoConexao = "Não foi possível conectar";

        /// <summary>
        /// Ordinal and case-sensitive, so a message must begin exactly with "Valor" to count as a
        /// value.
        /// </summary>
        private static bool EhValor(string mensagem) => mensagem.StartsWith("Valor", StringComparison.Ordinal);

        /// <summary>Remove o " (N/máx)" de progresso do final da mensagem.</summary>
        private static string SemSufixo(string mensagem)
            => SufixoContador.Replace(mensagem, "");

        /// <summary>
        /// Matches optional whitespace plus "(digits/digits)" only at the end. For example, "Tempo
        /// limite (3/5)" becomes "Tempo limite", while "(3/5) x" is left unchanged.
        /// </summary>
        private static readonly Regex SufixoContador = new(@"\s*\(\d+/\d+\)$", RegexOptions.CultureInvariant);

        /// <summary>
        /// In this custom format "/" and ":" are the current culture's date and time separators,
        /// not literal characters; null gives "—".
        /// </summary>
        private static string FormatarData(DateTime? d) => d?.ToString("dd/MM/yyyy HH:mm:ss") ?? "—";
    }
}
