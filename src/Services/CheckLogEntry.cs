/*
 * Immutable record of one host check: its time, status, latency and detail.
 */
using Networmonitor.Models;

namespace Networmonitor.Services;

public sealed record CheckLogEntry(
    long Id,
    long HostId,
    DateTime CheckedAt,
    HostStatus Status,
    long? LatencyMs,
    string? Detail);
