namespace Networmonitor.Models;

/// <summary>
/// Direção em que o valor cruza o limite.
/// </summary>
public enum ThresholdDirection
{
    /// <summary>Quando o valor passar do limite — "acima de".</summary>
    Above,

    /// <summary>Quando o valor ficar por baixo do limite — "abaixo de".</summary>
    Below
}
