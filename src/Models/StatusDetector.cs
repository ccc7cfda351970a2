namespace Networmonitor.Models;

/// <summary>Limites que o detector usa para decidir o status de cada check.</summary>
public sealed record CheckSettings(int TimeoutMs = 2000, int SlowThresholdMs = 200, int FailuresToRed = 2);

/// <summary>Estado de um host entre um check e o seguinte.</summary>
public sealed record HostCheckState(HostStatus PreviousStatus, int ConsecutiveFailures)
{
    /// <summary>
    /// Every host starts with an unknown status and zero failures. One shared instance is enough
    /// because the record is immutable and each change creates a new one.
    /// </summary>
    public static HostCheckState Inicial { get; } = new(HostStatus.Desconhecido, 0);

    /// <summary>
    /// O status mostrado numa falha ainda dentro da tolerância: o anterior, ou Atenção quando o
    /// anterior era Desconhecido ou Inativo.
    /// </summary>
    public HostStatus StatusNaTolerancia => PreviousStatus is HostStatus.Desconhecido or HostStatus.Inativo
        ? HostStatus.Atencao
        : PreviousStatus;
}

/// <summary>Resultado interpretado de um check: status definitivo e o que o motivou.</summary>
public sealed record CheckResult(
    HostStatus Status,
    long? LatencyMs,
    string Reason,
    int ConsecutiveFailures,
    int PingsOk,
    int PingsSent,
    bool? PortOk);
