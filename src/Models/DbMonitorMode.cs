namespace Networmonitor.Models;

/// <summary>
/// Como a faixa de banco se comporta: Conexão, Contagem ou Execução.
/// </summary>
public enum DbMonitorMode
{
    /// <summary>
    /// Stored or compared values depend on this member order.
    /// </summary>
    Connection,
    Count,
    Execute
}
