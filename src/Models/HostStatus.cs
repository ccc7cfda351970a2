namespace Networmonitor.Models;

/// <summary>
/// Estado de um alvo monitorado.
/// </summary>
public enum HostStatus
{
    /// <summary>Nunca checado.</summary>
    Desconhecido,

    /// <summary>
    /// Reachable in the latest check.
    /// </summary>
    Online,

    Atencao,

    SemAcesso,

    /// <summary>
    /// Shown for hosts not being checked.
    /// </summary>
    Inativo
}
