using Networmonitor.Models;

namespace Networmonitor.Services;

/// <summary>
/// Fábrica de conexões de banco.
/// </summary>
public interface IDbConnectionFactory
{
    /// <summary>Cria a conexão (não abre — o chamador dá Open()).</summary>
    System.Data.Common.DbConnection Create(DbMonitorConfig cfg, string senha);

    /// <summary>SQL de teste do motor; null = motor sem SQL de teste.</summary>
    string? ProbeSql(DbProvider provider);
}
