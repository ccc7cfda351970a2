using Networmonitor.Models;

namespace Networmonitor.Services;

/// <summary>
/// Uma linha do diário de verificações de um monitor de banco; latência e valor ficam nulos
/// quando não houve medida.
/// </summary>
public sealed record DbCheckLogEntry(
    long Id,
    long MonitorId,
    DateTime CheckedAt,
    HostStatus Status,
    long? LatencyMs,
    long? Value,
    string? Message);
