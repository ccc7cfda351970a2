namespace Networmonitor.Models;

/// <summary>
/// Linha do painel: endereço original do usuário + resultado da última checagem.
/// </summary>
public sealed class MonitoredHost
{
    /// <summary>
    /// Row identity; Key on ParsedAddress is what groups duplicate targets, not this value.
    /// </summary>
    public long Id { get; init; }

    /// <summary>Endereço exatamente como o usuário digitou.</summary>
    public string Address { get; init; } = "";

    /// <summary>Host sem porta nem esquema.</summary>
    public string Host { get; init; } = "";
    /// <summary>
    /// Null means ping only; a value adds a TCP port check.
    /// </summary>
    public int? Port { get; init; }
    public string Scheme { get; init; }
    public bool IsActive { get; init; } = true;
    public int Position { get; init; }

    /// <summary>
    /// Defaults to Desconhecido, the first enum member, until a check stores a result.
    /// </summary>
    public HostStatus LastStatus { get; init; }
    public DateTime? LastCheckAt { get; init; }
    /// <summary>
    /// Null when there is no latency to show.
    /// </summary>
    public long? LastLatencyMs { get; init; }

    /// <summary>Quantas vezes seguidas falhou.</summary>
    public int ConsecutiveFailures { get; init; }

    /// <summary>Reconstrói o endereço analisado a partir das colunas.</summary>
    public ParsedAddress ToParsed() => new(Address, Host, Port, Scheme);
}
