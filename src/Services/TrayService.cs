using System.ComponentModel;
using System.Drawing;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using Networmonitor.ViewModels;

namespace Networmonitor.Services;

/// <summary>
/// O ícone mostra o estado quando a janela está fechada: <b>verde</b> tudo OK,
/// <b>âmbar</b> algo a ir abaixo, <b>vermelho</b> há gente sem acesso, <b>azul</b>
/// sem nenhum alvo OK.
/// </summary>
public sealed class TrayService : IDisposable
{
    private readonly MainViewModel _vm;
    private readonly AppLifetime _vida;
    private readonly IDialogService _dialogos;

    public TrayService(MainViewModel vm, AppLifetime vida, IDialogService dialogos)
    {
        _vm = vm;
        _vida = vida;
        _dialogos = dialogos;
    }

    // Criado no arranque — a cor aparece logo, não só ao fechar a janela.
    public void Initialize()
    {
        _cabecalho = new System.Windows.Controls.MenuItem
        {
            FontWeight = System.Windows.FontWeights.SemiBold,
            // Não é clicável — é uma etiqueta, não um botão.
            IsHitTestVisible = false,
            Focusable = false,
        };

        var abrir = new System.Windows.Controls.MenuItem { Header = "Abrir Networmonitor" };
        abrir.Click += (_, _) => _vida.ShowMainWindow();

        var verAgora = new System.Windows.Controls.MenuItem { Header = "Verificar agora" };
        verAgora.Click += (_, _) => _vm.CheckNowCommand.Execute(null);

        _sempreNoTopo = new System.Windows.Controls.MenuItem { Header = "Sempre no topo", IsCheckable = true };
        _sempreNoTopo.Click += (_, _) => _vm.ToggleTopmostCommand.Execute(null);

        var configuracoes = new System.Windows.Controls.MenuItem { Header = "Configurações…" };
        configuracoes.Click += (_, _) => _dialogos.MostrarConfiguracoes();

        var sair = new System.Windows.Controls.MenuItem { Header = "Sair" };
        sair.Click += (_, _) => _vida.Exit();

        var menu = new System.Windows.Controls.ContextMenu
        {
            Items =
            {
                _cabecalho,
                new System.Windows.Controls.Separator(),
                abrir,
                verAgora,
                _sempreNoTopo,
                configuracoes,
                new System.Windows.Controls.Separator(),
                sair,
            },
        };

        // O menu relê o estado ATUAL a cada abertura.
        menu.Opened += (_, _) => _sempreNoTopo.IsChecked = _vm.AlwaysOnTop;

        _icone = new TaskbarIcon
        {
            ContextMenu = menu,
            MenuActivation = PopupActivationMode.RightClick,
            // Um clique na bandeja é ação intencional, não o início de um duplo clique.
            NoLeftClickDelay = true,
        };
        _icone.TrayMouseDoubleClick += (_, _) => _vida.ShowMainWindow();

        // Sets header, tooltip and colour before the icon is created so it never appears blank.
        Atualizar();
        // Cria já o icone - sem isto, o 1º ícone a aparecer seria no 1º refresco,
        // não no arranque
        _icone.ForceCreate(false);

        // Subscribed last so no change event reaches Atualizar before the menu and icon exist.
        _vm.PropertyChanged += AoMudarVm;
    }

    private void AoMudarVm(object? sender, PropertyChangedEventArgs e)
    {
        // Only the count properties affect the icon; other view model changes are ignored.
        if (e.PropertyName is nameof(MainViewModel.OkCount) or nameof(MainViewModel.WarningCount)
            or nameof(MainViewModel.DownCount) or nameof(MainViewModel.InactiveCount))
        {
            Atualizar();
        }
    }

    /// <summary>A linha de contagem do menu — a mesma que o rodapé diz, nunca uma invenção.</summary>
    public static string Resumo(int ok, int atencao, int semAcesso)
        => $"{ok} ok · {atencao} atenção · {semAcesso} sem acesso";

    private void Atualizar()
    {
        // Antes do Initialize, ou depois do Dispose, nada a fazer.
        if (_icone is null || _cabecalho is null)
        {
            return;
        }

        // InactiveCount triggers a refresh but is not in the summary; it only affects colour by
        // leaving all other counts at zero.
        var linha = Resumo(_vm.OkCount, _vm.WarningCount, _vm.DownCount);
        _cabecalho.Header = linha;
        _icone.ToolTipText = $"Networmonitor — {linha}";

        // A cor tem de mudar QUANDO O DADO MUDA, não quando se grava a mesma coisa outra vez
        var cor = _vm.DownCount > 0
            ? System.Windows.Media.Color.FromRgb((byte)0xD6, (byte)0x45, (byte)0x45)
            : _vm.WarningCount > 0
                ? System.Windows.Media.Color.FromRgb((byte)0xE0, (byte)0xA1, (byte)0x00)
                : _vm.OkCount > 0
                    ? System.Windows.Media.Color.FromRgb((byte)0x1F, (byte)0x9D, (byte)0x55)
                    : IconRenderer.Azul;

        // The icon is rebuilt only when the colour changes or none exists yet, avoiding a new
        // handle on every refresh.
        if (cor != _corAtual || _icone.Icon is null)
        {
            _corAtual = cor;
            var anterior = _icone.Icon;
            _icone.Icon = IconRenderer.ToIcon(cor, 32);
            // The old icon is disposed after the swap so the tray never points at a disposed
            // handle.
            anterior?.Dispose();
        }
    }

    private System.Windows.Controls.MenuItem? _cabecalho;
    private System.Windows.Controls.MenuItem? _sempreNoTopo;
    private TaskbarIcon? _icone;
    private System.Windows.Media.Color _corAtual;

    /// <summary>A notificação do Windows nasce aqui.</summary>
    public void Notificar(string titulo, string mensagem, bool erro)
    {
        // No dispatcher means the application is shutting down, and no icon means Initialize has
        // not run; both skip the notification.
        var despachante = System.Windows.Application.Current?.Dispatcher;
        if (despachante is null || _icone is null)
        {
            return;
        }
        // Marshalled to the UI thread because the view model may raise it from a background probe.
        despachante.BeginInvoke(() => _icone?.ShowNotification(
            titulo,
            mensagem,
            erro ? NotificationIcon.Error : NotificationIcon.Info,
            null,
            false,
            false,
            true,
            false,
            null));
    }

    public void Dispose()
    {
        _vm.PropertyChanged -= AoMudarVm;
        _icone?.Dispose();
        // Cleared so a later Atualizar or Notificar returns early instead of touching a disposed
        // icon.
        _icone = null;
    }
}
