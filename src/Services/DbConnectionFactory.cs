using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Networmonitor.Models;
using Npgsql;

namespace Networmonitor.Services;

/// <summary>
/// Cria a conexão de cada motor com o construtor de texto de conexão do próprio driver. Sem pooling:
/// cada verificação abre uma conexão nova, que é o que se quer medir.
/// </summary>
public sealed class DbConnectionFactory : IDbConnectionFactory
{
    public DbConnection Create(DbMonitorConfig cfg, string senha) => cfg.Provider switch
    {
        DbProvider.Firebird => new FbConnection(new FbConnectionStringBuilder
        {
            DataSource = cfg.Host,
            Port = cfg.Port,
            Database = cfg.Database,
            UserID = cfg.UserName,
            Password = senha,
            ConnectionTimeout = cfg.TimeoutSeconds,
            Pooling = false,
        }.ToString()),
        DbProvider.MySql => new MySqlConnection(new MySqlConnectionStringBuilder
        {
            Server = cfg.Host,
            Port = (uint)cfg.Port,
            Database = cfg.Database,
            UserID = cfg.UserName,
            Password = senha,
            ConnectionTimeout = (uint)cfg.TimeoutSeconds,
            DefaultCommandTimeout = (uint)cfg.TimeoutSeconds,
            Pooling = false,
        }.ToString()),
        DbProvider.PostgreSql => new NpgsqlConnection(new NpgsqlConnectionStringBuilder
        {
            Host = cfg.Host,
            Port = cfg.Port,
            Database = cfg.Database,
            Username = cfg.UserName,
            Password = senha,
            Timeout = cfg.TimeoutSeconds,
            CommandTimeout = cfg.TimeoutSeconds,
            Pooling = false,
        }.ToString()),
        DbProvider.Sqlite => new SqliteConnection(new SqliteConnectionStringBuilder
        {
            // O arquivo tem de existir: verificar um banco não pode criá-lo.
            DataSource = cfg.Database,
            Mode = SqliteOpenMode.ReadWrite,
            DefaultTimeout = cfg.TimeoutSeconds,
            Pooling = false,
        }.ToString()),
        _ => throw new ArgumentOutOfRangeException(nameof(cfg), cfg.Provider, "Provedor desconhecido."),
    };

    public string? ProbeSql(DbProvider provider) =>
        provider == DbProvider.Firebird ? "SELECT 1 FROM RDB$DATABASE" : "SELECT 1";
}
