/*
 * Event data carrying a host check result together with the status it had before.
 */
using Networmonitor.Models;

namespace Networmonitor.Services;

public sealed record HostCheckedEventArgs(
    long HostId,
    string Address,
    CheckResult Result,
    DateTime CheckedAt,
    HostStatus PreviousStatus);
