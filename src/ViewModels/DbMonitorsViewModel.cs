/*
 * Loads database monitor configs from the repository into one card per monitor, and keeps those
 * cards in step with the check service. Results come in through the service's `DbChecked` event
 * and update the matching card only if it is active. Edit, remove and activation changes arrive
 * from the cards. They cancel the service's schedule for that id, write to the repository, then
 * call `Invalidate`. `StatusesChanged` is raised after each change of card state.
 * `InitializeAsync` subscribes and loads, and `Dispose` unsubscribes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Networmonitor.Models;
using Networmonitor.Services;

namespace Networmonitor.ViewModels
{
    /// <summary>
    /// Lista de Monitores de BANCO. Mesma estrutura do <see cref="MonitorsViewModel"/> de
    /// internet, mas a varredura é feita pelo <see cref="DbMonitorService"/> (eventos
    /// <c>DbChecked</c>).
    /// </summary>
    public sealed partial class DbMonitorsViewModel : ObservableObject, IDisposable
    {
        private readonly DbMonitorRepository _repo;
        private readonly DbMonitorService _servico;
        private readonly IDialogService _dialogos;

        public DbMonitorsViewModel(
            DbMonitorRepository repo,
            DbMonitorService servico,
            IDialogService dialogos)
        {
            _repo = repo;
            _servico = servico;
            _dialogos = dialogos;
            Monitors = new ObservableCollection<DbMonitorItemViewModel>();
            _errorMessage = "";
        }

        public ObservableCollection<DbMonitorItemViewModel> Monitors { get; }

        /// <summary>Dispara quando o estado dos monitores muda (alimenta o alerta global por
        /// cor e a área "Últimos resultados").</summary>
        public event EventHandler? StatusesChanged;

        public System.Collections.Generic.IEnumerable<HostStatus> Statuses
            => Monitors.Select(m => m.Status);

        [ObservableProperty]
        private string _errorMessage;

        partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));

        public bool HasError => ErrorMessage.Length > 0;

        // ---- Ciclo de vida ------------------------------------------------------------------

        public async Task InitializeAsync()
        {
            // Removing first means calling `InitializeAsync` again leaves exactly one
            // subscription; removing a handler that is not attached does nothing.
            _servico.DbChecked -= AoVerificar;
            _servico.DbChecked += AoVerificar;
            await CarregarAsync();
        }

        private async Task CarregarAsync()
        {
            var monitores = await _repo.GetAllAsync();
            // The cards are rebuilt from scratch, so the old instances are dropped and each new
            // card takes its state from the stored fields.
            Monitors.Clear();
            foreach (var m in monitores) Monitors.Add(new DbMonitorItemViewModel(this, m));
            RaiseStatusesChanged();
        }

        // ---- Adicionar ----------------------------------------------------------------------

        /// <summary>Adicionar abre o diálogo de cadastro do monitor de banco e recarrega a
        /// lista.</summary>
        [RelayCommand]
        private async Task AddAsync()
        {
            ErrorMessage = "";
            try
            {
                // Returns null when the dialog is cancelled; otherwise the list is re-read from
                // the repository so the new monitor shows up.
                var novoId = _dialogos.EditarMonitorBd(null);
                if (novoId is null) return;
                await CarregarAsync();
                // Called only after the new card is in `Monitors`, because `AoVerificar` discards
                // results for ids it cannot find.
                _servico.Invalidate(novoId.Value);
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Não foi possível carregar os monitores: {ex.Message}";
            }
        }

        /// <summary>Verifica agora todos os monitores de banco ativos (botão "verificar
        /// agora" da janela). O resultado chega pelo evento <c>DbChecked</c>.</summary>
        public void CheckAllNow() => _servico.CheckAllNow();

        // ---- Edição e remoção (chamados pelo cartão) ----------------------------------------

        internal async Task EditarAsync(DbMonitorItemViewModel item)
        {
            ErrorMessage = "";
            // A cancelled dialog returns here without touching the schedule or the card.
            if (!_dialogos.EditarMonitorBd(item.Id).HasValue) return;
            try
            {
                // Conexão/painel podem ter mudado: derruba o agendamento atual e reagenda.
                _servico.CancelMonitor(item.Id);
                var doBanco = await _repo.GetAsync(item.Id);
                // The record no longer exists, so a full reload removes its card instead of
                // applying stale data.
                if (doBanco is null) { await CarregarAsync(); return; }
                // Takes the saved name, summary and `IsActive` without going through the card's
                // setter, so no second save happens.
                item.Aplicar(doBanco);
                _servico.Invalidate(item.Id);
                RaiseStatusesChanged();
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Não foi possível atualizar o monitor: {ex.Message}";
            }
        }

        internal async Task RemoverAsync(DbMonitorItemViewModel item)
        {
            ErrorMessage = "";
            // Nothing changes if the user declines.
            if (!_dialogos.Confirmar($"Remover o monitor \"{item.Name}\"?")) return;
            try
            {
                // Scheduling stops before the record and card go away. Once the card is removed,
                // any late result for this id finds no item and is ignored.
                _servico.CancelMonitor(item.Id);
                await _repo.RemoveAsync(item.Id);
                Monitors.Remove(item);
                _servico.Invalidate(item.Id);
                RaiseStatusesChanged();
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Não foi possível remover: {ex.Message}";
            }
        }

        // ---- Ligar/desligar monitoramento (IS_ACTIVE) ----------------------------------------

        internal async Task AlternarAtivoAsync(DbMonitorItemViewModel item, bool ativo)
        {
            ErrorMessage = "";
            try
            {
                // The card changes at once, before the repository write is awaited; a failed save
                // leaves the new display in place and sets `ErrorMessage`.
                if (ativo) item.DefinirAguardando();
                else
                {
                    _servico.CancelMonitor(item.Id);
                    item.DefinirInativo();
                }
                RaiseStatusesChanged();
                await _repo.SetActiveAsync(item.Id, ativo);
                _servico.Invalidate(item.Id);
                // Activation triggers an immediate check, and its result arrives through
                // `DbChecked`. An exception here lands in the catch below, the only handler, since
                // the card's setter discards this task.
                if (ativo) await _servico.CheckNowAsync(item.Id);
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Não foi possível salvar: {ex.Message}";
            }
        }

        // ---- Varredura ----------------------------------------------------------------------

        internal void VerificarAgoraItem(DbMonitorItemViewModel item)
        {
            // Inactive cards ignore "check now", matching the filter in `AoVerificar`.
            if (!item.IsActive) return;
            _ = VerificarAsync(item.Id);
        }

        private async Task VerificarAsync(long id)
        {
            // No continuation work needs the original context, because the result reaches the card
            // through the event.
            try { await _servico.CheckNowAsync(id).ConfigureAwait(false); }
            catch (Exception) { /* erros individuais já viram estado do monitor */ }
        }

        private void AoVerificar(object? sender, DbCheckedEventArgs e) => Ui.NaUi(() =>
        {
            var item = Monitors.FirstOrDefault(m => m.Id == e.MonitorId);
            // Results for unknown ids or inactive cards are dropped, so a check that finishes
            // after a card is switched off does not overwrite "Inativo".
            if (item is null || !item.IsActive) return;
            item.Aplicar(e.Result, e.CheckedAt);
            RaiseStatusesChanged();
        });

        private void RaiseStatusesChanged()
        {
            StatusesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Unsubscribes the same handler `InitializeAsync` attached, so the service stops calling
        /// into a discarded list.
        /// </summary>
        public void Dispose() => _servico.DbChecked -= AoVerificar;
    }
}
