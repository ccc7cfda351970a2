using Networmonitor.Models;

namespace Networmonitor.Services;

/// <summary>
/// Porta de diálogos do Networmonitor: o ViewModel principal pede, a implementação
/// abre as janelas.
/// </summary>
public interface IDialogService
{
    /// <summary>Diálogo "endereço a monitorar"; null = usuário cancelou.</summary>
    string? PedirEndereco(string atual);

    /// <summary>Diálogo informativo.</summary>
    void MostrarErro(string mensagem);

    /// <summary>Confirmação sim/não (<c>true</c> = sim).</summary>
    bool Confirmar(string mensagem);

    /// <summary>Janela de configurações.</summary>
    void MostrarConfiguracoes();

    /// <summary>Novo banco ou editar (<paramref name="id"/>).
    /// Devolve o id ou <c>null</c>.</summary>
    long? EditarMonitorBd(long? id);
}
