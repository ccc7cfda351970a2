/*
 * Opens the monitor edit window as a modal dialog owned by the visible main window, loads the
 * monitor for id once the window has loaded, and returns the saved id only when the dialog closes
 * with true.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Networmonitor.ViewModels;
using Networmonitor.Views;

namespace Networmonitor.Services;

public sealed class DbMonitorDialogHost : IDbMonitorDialogHost
{
    private readonly IServiceProvider _servicos;

    public DbMonitorDialogHost(IServiceProvider servicos)
    {
        _servicos = servicos;
    }

    public long? Mostrar(long? id)
    {
        // Um VM novo por chamada: o estado nasce no host.
        var vm = _servicos.GetRequiredService<DbMonitorEditViewModel>();

        // ActivatorUtilities passes vm explicitly and resolves the window's other constructor
        // arguments from the container.
        var janela = ActivatorUtilities.CreateInstance<DbMonitorWindow>(_servicos, vm);

        // Nunca mais alta que a área de trabalho, para o «Guardar» ficar à vista.
        janela.MaxHeight = Math.Min(janela.MaxHeight, SystemParameters.WorkArea.Height - 40);

        var dono = Application.Current.MainWindow;
        if (dono is not null && dono.IsVisible)
        {
            janela.Owner = dono;
        }

        // Loading waits for Loaded so the window is on screen; an exception becomes ErrorMessage
        // instead of escaping the async handler.
        janela.Loaded += async (_, _) =>
        {
            try
            {
                await vm.LoadAsync(id);
            }
            catch (Exception ex)
            {
                vm.ErrorMessage = $"Não foi possível carregar o monitor: {ex.Message}";
            }
        };

        return janela.ShowDialog() == true ? vm.SavedId : null;
    }
}
