using System.Windows;

// Acesso ao dispatcher da UI a partir dos serviços de infraestrutura.
namespace Networmonitor;

internal static class Ui
{
    /// <summary>Executa na thread da UI, de forma síncrona se já estiver nela.</summary>
    internal static void NaUi(Action acao)
    {
        var app = Application.Current;
        // With no Application (for example during shutdown or in tests) the action runs directly
        // on the calling thread.
        if (app is null)
        {
            acao();
            return;
        }

        var dispatcher = app.Dispatcher;
        if (dispatcher.CheckAccess())
        {
            acao();
        }
        else
        {
            // BeginInvoke queues the action and returns at once, so callers off the UI thread do
            // not wait for it to run.
            dispatcher.BeginInvoke(acao);
        }
    }
}
