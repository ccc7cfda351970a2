namespace Networmonitor.Models;

/// <summary>Resultado de sondar um banco de dados.</summary>
/// <param name="Value">O número aferido: o total de linhas, no modo de contagem; nulo nos demais modos.</param>
public sealed record DbCheckResult(
    HostStatus Status,
    long? LatencyMs,
    long? Value,
    string Message,
    int ConsecutiveFailures,
    bool Failed);
