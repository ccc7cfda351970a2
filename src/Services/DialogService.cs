using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Networmonitor.Views;

namespace Networmonitor.Services;

/// <summary>
/// Abre as caixas de diálogo modais do app. Fica longe dos ViewModels de propósito:
/// eles só pedem — quem sabe a janela dona e o MessageBox é esta classe.
/// </summary>
public sealed class DialogService : IDialogService
{
    private readonly IServiceProvider _servicos;

    public DialogService(IServiceProvider servicos) => _servicos = servicos;

    /// <summary>
    /// Dona da próxima caixa modal: a janela principal, só quando ela está visível.
    /// </summary>
    private static Window? Dono =>
        Application.Current.MainWindow is { IsVisible: true } janela ? janela : null;

    /// <inheritdoc />
    public string? PedirEndereco(string? atual)
    {
        var janela = new EditAddressWindow(atual) { Owner = Dono };
        return janela.ShowDialog() == true ? janela.Endereco : null;
    }

    public void MostrarErro(string mensagem) =>
        MessageBox.Show(Dono ?? Application.Current.MainWindow!, mensagem, "Networmonitor",
                        MessageBoxButton.OK, MessageBoxImage.Warning);

    public bool Confirmar(string mensagem) =>
        MessageBox.Show(Dono ?? Application.Current.MainWindow!, mensagem, "Networmonitor",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public void MostrarConfiguracoes()
    {
        // The window comes from the container, so its own dependencies are injected there.
        var janela = _servicos.GetRequiredService<SettingsWindow>();
        janela.Owner = Dono;
        // Limita a altura à área de trabalho: uma janela mais alta que o espaço disponível
        // pode fazer o WPF recusar o ShowDialog.
        janela.MaxHeight = Math.Min(janela.MaxHeight, SystemParameters.WorkArea.Height - 40);
        janela.ShowDialog();
    }

    /// <inheritdoc />
    public long? EditarMonitorBd(long? id) =>
        _servicos.GetRequiredService<IDbMonitorDialogHost>().Mostrar(id);
}
