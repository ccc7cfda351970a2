using System.Windows;

namespace Networmonitor.Services;

/// <summary>
/// Controla a janela principal e o encerramento real. Fechar a janela apenas a oculta
/// (a aplicação continua na bandeja); <see cref="Exit"/> é a saída definitiva.
/// </summary>
public sealed class AppLifetime
{
    /// <summary>True quando o encerramento foi pedido de propósito.</summary>
    public bool IsExiting { get; private set; }

    public void ShowMainWindow()
    {
        if (Application.Current is not { } app)
        {
            return;
        }

        if (!app.Dispatcher.CheckAccess())
        {
            // Calls from other threads are re-posted to the UI thread, because window operations
            // must run there.
            app.Dispatcher.BeginInvoke(new Action(ShowMainWindow));
            return;
        }

        if (app.MainWindow is not { } window)
        {
            return;
        }

        if (!window.IsVisible)
        {
            window.Show();
        }

        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        // Traz mesmo quando outra janela está em Topmost.
        var topmost = window.Topmost;
        window.Topmost = true;
        window.Topmost = topmost;

        window.Activate();
        window.Focus();
    }

    public void Exit()
    {
        // IsExiting is set before shutdown so close handlers can tell a real exit from a close
        // that only hides the window.
        IsExiting = true;

        if (Application.Current is not { } app)
        {
            return;
        }

        if (app.Dispatcher.CheckAccess())
        {
            app.Shutdown();
        }
        else
        {
            app.Dispatcher.BeginInvoke(() => app.Shutdown());
        }
    }

    /// <summary>Marca o encerramento sem disparar o shutdown.</summary>
    public void MarkExiting() => IsExiting = true;
}
