namespace Networmonitor.Services;

/// <summary>
/// Porta mínima pelo <c>DbMonitorViewModel</c>: pede ao host a janela de configuração do banco e
/// devolve o id do banco escolhido (<c>null</c> = cancelou).
/// </summary>
public interface IDbMonitorDialogHost
{
    /// <summary><paramref name="id"/> presente = edição do banco com esse id;
    /// ausente = nova conexão em branco.</summary>
    long? Mostrar(long? id);
}
