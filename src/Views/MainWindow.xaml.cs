/*
 * Hosts the main view model in a window that switches between a full-size layout and a compact
 * widget pinned near the top-right of the work area, restoring the earlier bounds when leaving
 * compact mode. Changes to the view model's compact flag and next-check text drive that switch and
 * the footer text choice, which is made by measuring both strings against the footer row's width.
 * The network list header follows the list's scrollbar visibility after every layout pass. Closing
 * hides to the tray unless the app is exiting, and a real close ends the app lifetime.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Networmonitor.ViewModels;
using Networmonitor.Services;

namespace Networmonitor.Views;

public partial class MainWindow : Window
{
    private const double LarguraCompacta = 300;
    private const double AlturaMaximaCompacta = 480;

    private readonly MainViewModel _vm;
    private readonly SettingsService _settings;
    private readonly AppLifetime _vida;
    /// <summary>
    /// Bounds from before compacting; null means nothing saved, and it is cleared on restore so the
    /// next compaction records fresh bounds.
    /// </summary>
    private Rect? _limitesNormais;

    /// <summary>
    /// Looked up lazily from LayoutUpdated because the list's template has not built its visual
    /// tree at construction; cached once found.
    /// </summary>
    private ScrollViewer? _rolagemRede;

    public MainWindow(MainViewModel viewModel, SettingsService settings, AppLifetime vida)
    {
        InitializeComponent();
        _vm = viewModel;
        _settings = settings;
        _vida = vida;
        DataContext = viewModel;

        BotaoMinimizar.Click += (_, _) => { WindowState = WindowState.Minimized; };
        BotaoFechar.Click += (_, _) => Close();

        viewModel.PropertyChanged += AoMudarVm;
        viewModel.Memoria.PropertyChanged += (_, _) => AjustarMemoriaCompacta();
        LinhaProximaCompacta.SizeChanged += (_, _) => AjustarMemoriaCompacta();
        ListaRede.LayoutUpdated += (_, _) => AlinharCabecalhoRede();
        // Runs after load so the initial mode is applied and the footer can be measured with real
        // ActualWidth values.
        Loaded += (_, _) => { AplicarModo(false); AjustarMemoriaCompacta(); };
    }

    private void AoMudarVm(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.IsCompact))
        {
            AplicarModo(animar: true);
        }
        else if (e.PropertyName == nameof(MainViewModel.NextCheckText))
        {
            AjustarMemoriaCompacta();
        }
    }

    /// <summary>
    /// A lista reserva 17px na direita (a barra de rolagem) só quando ela
    /// aparece; o cabeçalho precisa deixar o mesmo espaço, senão as colunas
    /// não ficam sobre os valores.
    /// </summary>
    private void AlinharCabecalhoRede()
    {
        _rolagemRede ??= EncontrarRolagem(ListaRede);
        if (_rolagemRede == null) return;

        var margem = _rolagemRede.ComputedVerticalScrollBarVisibility == Visibility.Visible
            ? new Thickness(0, 0, 17, 0)
            : new Thickness(0);
        // Assigning only on change matters because setting Margin causes another layout pass,
        // which would fire LayoutUpdated again.
        if (CabecalhoRede.Margin != margem) CabecalhoRede.Margin = margem;
    }

    private static ScrollViewer? EncontrarRolagem(DependencyObject raiz)
    {
        // Depth-first search that returns the first ScrollViewer met, or null if the subtree has
        // none.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(raiz); i++)
        {
            var filho = VisualTreeHelper.GetChild(raiz, i);
            if (filho is ScrollViewer sv) return sv;
            if (EncontrarRolagem(filho) is { } achado) return achado;
        }
        return null;
    }

    /// <summary>
    /// O rodapé compacto usa o texto longo quando ele cabe ao lado da
    /// próxima verificação na mesma linha; senão passa para o texto curto.
    /// </summary>
    private void AjustarMemoriaCompacta()
    {
        var largura = LinhaProximaCompacta.ActualWidth;
        // Before load or while the row has no width, any comparison would be meaningless, so the
        // current choice is kept.
        if (!IsLoaded || largura <= 0) return;

        var larguraProxima = MedirTexto(TextoProximaCompacto, _vm.NextCheckText);
        var larguraLonga = MedirTexto(TextoMemoriaCompacta, _vm.Memoria.RodapeTextoLongo);

        // The 8 is the gap between the two texts; with a 280 row, 120 for the next check and 160
        // for the long text, 288 exceeds 280, so the short text is used.
        _vm.Memoria.UsarTextoCurto = larguraProxima + 8 + larguraLonga > largura;
    }

    /// <summary>Mede o texto pelo FormattedText, com a fonte do TextBlock.</summary>
    private static double MedirTexto(TextBlock tb, string texto)
    {
        var formatado = new FormattedText(
            texto,
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch),
            tb.FontSize,
            tb.Foreground ?? Brushes.Black,
            VisualTreeHelper.GetDpi(tb).PixelsPerDip);
        return formatado.WidthIncludingTrailingWhitespace;
    }

    private void AplicarModo(bool animar)
    {
        ShowInTaskbar = !_vm.IsCompact;

        if (_vm.IsCompact)
        {
            // Guarda de onde o usuário tinha deixado a janela antes de encolher
            if (_limitesNormais is null && WindowState == WindowState.Normal)
            {
                _limitesNormais = new Rect(Left, Top, Width, Height);
            }

            MinWidth = LarguraCompacta;
            MinHeight = 0;
            MaxHeight = AlturaMaximaCompacta;
            Width = LarguraCompacta;
            SizeToContent = SizeToContent.Height; // altura acompanha o conteúdo

            var area = SystemParameters.WorkArea;
            // Leaves 12 px from the right and top edges; a work area ending at 1920 gives Left
            // 1608.
            Left = area.Right - LarguraCompacta - 12;
            Top = area.Top + 12;
        }
        else
        {
            SizeToContent = SizeToContent.Manual;
            MaxHeight = double.PositiveInfinity;
            MinWidth = 760;
            MinHeight = 420;
            // Without saved bounds the window opens 960 by 620 at its current position; the
            // maximums enforce the 760 by 420 minimum on saved sizes too.
            var r = _limitesNormais ?? new Rect(Left, Top, 960, 620);
            Width = Math.Max(r.Width, 760);
            Height = Math.Max(r.Height, 420);
            Left = r.Left;
            Top = r.Top;
            _limitesNormais = null;
        }
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (_vm.IsCompact && WindowState == WindowState.Minimized)
        {
            // Minimizar o widget vai para a bandeja em vez de ocupar a barra de tarefas
            Hide();
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // IsExiting lets a real exit through; otherwise, with the tray setting on, the close is
        // cancelled and the window only hidden.
        if (!_vida.IsExiting && _settings.Current.MinimizeToTray)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Closing the main window ends the app lifetime.
        _vida.Exit();
    }
}
