using Networmonitor.Models;

namespace Networmonitor.Services;

/// <summary>
/// Resultado de gravar um monitor de banco: o monitor como ficou gravado, ou a mensagem a mostrar
/// quando a gravação foi recusada.
/// </summary>
public sealed record DbSaveResult(DbMonitorConfig? Config, string? Error = null);
