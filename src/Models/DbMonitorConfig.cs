namespace Networmonitor.Models;

/// <summary>Um alvo de monitoração em banco de dados, tal como persistido.</summary>
public sealed record DbMonitorConfig
{
    public long Id { get; init; }

    public string Name { get; init; } = "";

    public DbProvider Provider { get; init; } = DbProvider.PostgreSql;

    /// <summary>Servidor e banco são obrigatórios em Firebird, MySQL e PostgreSQL; em SQLite, o caminho do arquivo fica em <see cref="Database"/>.</summary>
    public string Host { get; init; } = "";

    public int Port { get; init; }

    /// <summary>Para SQLite é o caminho do arquivo.</summary>
    public string Database { get; init; } = "";

    public string UserName { get; init; } = "";

    /// <summary>A senha já cifrada na origem (secreto do SO ou config na máquina) — nunca em texto claro.</summary>
    public string PasswordProtected { get; init; } = "";

    public DbMonitorMode Mode { get; init; } = DbMonitorMode.Connection;

    public string Script { get; init; } = "";

    /// <summary>
    /// Defaults give a check once a minute, each allowed 15 seconds, so a check ends before the
    /// next one starts.
    /// </summary>
    public int IntervalSeconds { get; init; } = 60;

    public int TimeoutSeconds { get; init; } = 15;

    public ThresholdDirection Direction { get; init; }

    /// <summary>
    /// Null means no warning limit is set; Direction decides whether reaching it means above or
    /// below.
    /// </summary>
    public long? WarnThreshold { get; init; }

    public long? CritThreshold { get; init; }

    public int Position { get; init; }

    public bool IsActive { get; init; } = true;

    public HostStatus LastStatus { get; init; } = HostStatus.Desconhecido;

    public DateTime? LastCheckAt { get; init; }

    public long? LastLatencyMs { get; init; }

    public long? LastValue { get; init; }

    public string LastMessage { get; init; } = "";

    /// <summary>
    /// Kept with LastStatus so the next check can continue the failure count after a reload.
    /// </summary>
    public int ConsecutiveFailures { get; init; }

    /// <summary>
    /// Only status and failure count go into the check state; latency, value and message stay on
    /// the record.
    /// </summary>
    public HostCheckState ToState()
        => new(LastStatus, ConsecutiveFailures);

    /// <summary>Resumo de uma linha mostrado embaixo do nome: provedor, destino e o que é sondado.</summary>
    public string Resumo
        => $"{Provider switch
            {
                DbProvider.Firebird => "Firebird",
                DbProvider.MySql => "MySQL",
                DbProvider.PostgreSql => "PostgreSQL",
                _ => "SQLite",
            }} · {Host}:{Port}/{Database} · {Mode switch
            {
                DbMonitorMode.Count => "Contagem",
                DbMonitorMode.Execute => "Script",
                _ => "Conexão",
            }}";
}
