using System.IO;
using Microsoft.Data.Sqlite;

namespace Networmonitor.Services;

/// <summary>
/// Acesso ao SQLite (fonte única de verdade). Conexão curta: abre, usa e fecha a cada operação,
/// sem pooling. journal_mode=WAL é aplicado na inicialização e synchronous=NORMAL em cada conexão.
/// </summary>
public sealed class Database
{
    /// <summary>
    /// Em %LOCALAPPDATA%\Networmonitor\networmonitor.db, ou, com NETWORMONITOR_DB, no caminho dado.
    /// </summary>
    public static string CaminhoPadrao { get; } =
        Environment.GetEnvironmentVariable("NETWORMONITOR_DB") is { Length: > 0 } ambiente
            ? ambiente
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Networmonitor", "networmonitor.db");

    private readonly string _connectionString;

    public Database(string? caminho = null)
    {
        // An explicit path wins over the environment variable and the default location.
        Caminho = caminho ?? CaminhoPadrao;
        // ForeignKeys = true enables enforcement on every connection, which the ON DELETE CASCADE
        // clauses in the schema depend on.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Caminho,
            // Sem pooling: evitamos arquivo-em-uso no teste do dialog (mesma instância do arquivo).
            Pooling = false,
            ForeignKeys = true,
        }.ToString();
    }

    public string Caminho { get; }

    /// <summary>Abre e retorna uma conexão já configurada; o chamador a fecha (using).</summary>
    public async Task<SqliteConnection> OpenAsync(CancellationToken ct = default)
    {
        var conn = new SqliteConnection(_connectionString);
        try
        {
            await conn.OpenAsync(ct).ConfigureAwait(false);
            await using (var cmd = conn.CreateCommand())
            {
                // PRAGMAs por conexão que o C# consegue aplicar na abertura.
                cmd.CommandText = "PRAGMA synchronous = NORMAL;";
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            return conn;
        }
        catch
        {
            // Sem pooling, a conexão que falhou fecharia o arquivo só na coleta de lixo.
            await conn.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Cria ou atualiza o schema se necessário (idempotente).</summary>
    public async Task InicializarAsync(CancellationToken ct = default)
    {
        var dir = Path.GetDirectoryName(Caminho);
        // SQLite creates the file but not missing folders, so the directory must exist before the
        // first open; a bare file name yields an empty directory and nothing is created.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // This connection stays open for the whole upgrade so all steps share one connection and
        // its foreign key setting.
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);

        // journal_mode=WAL é persistente no arquivo: pode ser aplicado uma vez na inicialização.
        await using (var cmd = conn.CreateCommand())
        {
            // Runs outside any transaction because SQLite does not allow changing journal_mode
            // inside one.
            cmd.CommandText = "PRAGMA journal_mode = WAL;";
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        int versao;
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA user_version;";
            versao = (int)((long)(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) ?? 0L));
        }

        // Migrações versionadas por user_version: novas migrações são apenas novos itens.
        for (int i = versao; i < Migracoes.Length; i++)
        {
            // Each step commits on its own, so a failure in step i rolls back only that step and
            // leaves user_version at i; the next start resumes from there.
            await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

            await using (var cmd = conn.CreateCommand())
            {
                // Microsoft.Data.Sqlite requires a command on a connection with an open
                // transaction to carry that transaction, otherwise execution throws.
                cmd.Transaction = tx;
                cmd.CommandText = Migracoes[i];
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // user_version aplicado na mesma transação — não aceita parâmetro; valores constantes.
            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Version stored is one past the array index: after Migracoes[0] runs,
                // user_version becomes 1, so a fresh file (version 0) runs every step and a file
                // at Migracoes.Length runs none.
                cmd.CommandText = $"PRAGMA user_version = {i + 1};";
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
    }

    // REGRA: migrações são imutáveis uma vez publicadas (user_version só pode crescer).
    // Nunca edite uma migração existente — acrescente uma nova ao fim da lista.
    private static readonly string[] Migracoes =
    [
        // Migração 1 — SCHEMA CONGELADO DA V1. NÃO ALTERAR: instalações novas e bancos de
        // testes dependem deste script. Toda mudança de schema = migração nova ao fim da lista.
        """
        CREATE TABLE Hosts (
            Id                  INTEGER PRIMARY KEY AUTOINCREMENT,
            Address             TEXT    NOT NULL UNIQUE,
            Host                TEXT    NOT NULL,
            Port                INTEGER NULL,
            Scheme              TEXT    NULL,
            Position            INTEGER NOT NULL DEFAULT 0,
            IsActive            INTEGER NOT NULL DEFAULT 1,
            LastStatus          INTEGER NOT NULL DEFAULT 0,
            LastCheckAt         TEXT    NULL,
            LastLatencyMs       INTEGER NULL,
            ConsecutiveFailures INTEGER NOT NULL DEFAULT 0
        );
        CREATE TABLE Settings (
            Key   TEXT PRIMARY KEY,
            Value TEXT NOT NULL
        );
        CREATE TABLE CheckLog (
            Id        INTEGER PRIMARY KEY AUTOINCREMENT,
            HostId    INTEGER NOT NULL REFERENCES Hosts(Id) ON DELETE CASCADE,
            CheckedAt TEXT    NOT NULL,
            Status    INTEGER NOT NULL,
            LatencyMs INTEGER NULL,
            Detail    TEXT    NULL
        );
        CREATE INDEX IX_CheckLog_HostId_CheckedAt ON CheckLog (HostId, CheckedAt);
        """,
        // Migração 2 — Monitoramento de bancos. Aditivo: só cria tabelas novas. NUNCA alterar.
        """
        CREATE TABLE DbMonitors (
            Id                  INTEGER PRIMARY KEY AUTOINCREMENT,
            Name                TEXT    NOT NULL UNIQUE,
            Provider            INTEGER NOT NULL,
            Host                TEXT    NOT NULL,
            Port                INTEGER NOT NULL,
            Database            TEXT    NOT NULL,
            UserName            TEXT    NOT NULL DEFAULT '',
            PasswordProtected   TEXT    NOT NULL DEFAULT '',
            Mode                INTEGER NOT NULL DEFAULT 0,
            Script              TEXT    NOT NULL DEFAULT '',
            IntervalSeconds     INTEGER NOT NULL DEFAULT 60,
            TimeoutSeconds      INTEGER NOT NULL DEFAULT 15,
            Direction           INTEGER NOT NULL DEFAULT 0,
            WarnThreshold       INTEGER NULL,
            CritThreshold       INTEGER NULL,
            Position            INTEGER NOT NULL DEFAULT 0,
            IsActive            INTEGER NOT NULL DEFAULT 1,
            LastStatus          INTEGER NOT NULL DEFAULT 0,
            LastCheckAt         TEXT    NULL,
            LastLatencyMs       INTEGER NULL,
            LastValue           INTEGER NULL,
            LastMessage         TEXT    NOT NULL DEFAULT '',
            ConsecutiveFailures INTEGER NOT NULL DEFAULT 0
        );
        CREATE TABLE DbCheckLog (
            Id        INTEGER PRIMARY KEY AUTOINCREMENT,
            MonitorId INTEGER NOT NULL REFERENCES DbMonitors(Id) ON DELETE CASCADE,
            CheckedAt TEXT    NOT NULL,
            Status    INTEGER NOT NULL,
            LatencyMs INTEGER NULL,
            Value     INTEGER NULL,
            Message   TEXT    NULL
        );
        CREATE INDEX IX_DbCheckLog_MonitorId_CheckedAt ON DbCheckLog (MonitorId, CheckedAt);
        """,
    ];
}
