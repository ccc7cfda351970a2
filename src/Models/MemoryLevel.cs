namespace Networmonitor.Models;

/// <summary>
/// Nível do indicador de memória (baseado no percentual usado).
/// </summary>
public enum MemoryLevel
{
    /// <summary>Probe indisponível.</summary>
    Indisponivel,

    /// <summary>Abaixo do limite de atenção.</summary>
    Normal,

    /// <summary>Entre o limite de atenção e o crítico.</summary>
    Atencao,

    /// <summary>Acima do limite crítico.</summary>
    Critico
}
