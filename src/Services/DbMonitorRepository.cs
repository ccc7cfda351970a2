/*
 * Stores database-monitor settings and their check history in SQLite, opening a new connection
 * from the shared Database for each public call. Add and update first validate, trim the name and
 * run a case-insensitive duplicate check, then write and re-read the row through LerUmAsync, so
 * callers get the stored values, including the Id and Position assigned in SQL. SaveCheckAsync
 * overwrites the live state of active rows only, while AddLogAsync appends to DbCheckLog.
 * GetRecentLogsAsync reads that log newest first, and PurgeLogsOlderThanAsync trims it by age.
 * Timestamps go through HostRepository.ParaTexto and DeTexto and are compared as text in SQL.
 */
using Microsoft.Data.Sqlite;
using Networmonitor.Models;

namespace Networmonitor.Services;

/// <summary>
/// CRUD dos monitores de banco e do log de execução, sobre a mesma base SQLite do resto do programa.
/// </summary>
public sealed class DbMonitorRepository
{
    /// <summary>
    /// Mapear reads by ordinal in exactly this order: for example, 0 is Id, 17 is LastStatus and 22
    /// is ConsecutiveFailures. Adding or moving a column means shifting Mapear's indices in step.
    /// </summary>
    private const string Colunas =
        "Id, Name, Provider, Host, Port, Database, UserName, PasswordProtected, Mode, Script, " +
        "IntervalSeconds, TimeoutSeconds, Direction, WarnThreshold, CritThreshold, " +
        "Position, IsActive, LastStatus, LastCheckAt, LastLatencyMs, LastValue, LastMessage, ConsecutiveFailures";

    /// <summary>
    /// Used by both the pre-check and the constraint-violation catch, so either path reports the
    /// same text.
    /// </summary>
    private const string MsgNomeDuplicado = "Já existe um monitor com este nome.";

    private readonly Database _db;

    public DbMonitorRepository(Database db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<DbMonitorConfig>> GetAllAsync(CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Ties in Position are broken by Id, which keeps the order stable between calls.
        cmd.CommandText = "SELECT " + Colunas + " FROM DbMonitors ORDER BY Position, Id;";

        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var lista = new List<DbMonitorConfig>();
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            lista.Add(Mapear(r));
        return lista;
    }

    public async Task<DbMonitorConfig?> GetAsync(long id, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        // Yields null when no row has that Id.
        return await LerUmAsync(conn, id, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Insere um monitor novo. Valida com <see cref="DbMonitorValidator.Validar"/>, recusa nome
    /// duplicado e grava a senha já protegida.
    /// </summary>
    public async Task<DbSaveResult> AddAsync(DbMonitorConfig cfg, CancellationToken ct = default)
    {
        // All validation messages are joined with spaces into one error, and the database is not
        // opened when any exist.
        var erros = DbMonitorValidator.Validar(cfg);
        if (erros.Count > 0)
            return new DbSaveResult(null, string.Join(" ", erros));

        // The trimmed name is used for both the duplicate check and the stored value, so " Vendas
        // " and "vendas" collide.
        var nome = cfg.Name.Trim();

        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);

        // A null ignorarId becomes -1 in NomeExisteAsync, so no row is excluded from the
        // comparison unless one has Id -1.
        if (await NomeExisteAsync(conn, nome, null, ct).ConfigureAwait(false))
            return new DbSaveResult(null, MsgNomeDuplicado);

        await using var cmd = conn.CreateCommand();
        // Position is set to one more than the current maximum, or 0 on an empty table through
        // COALESCE(-1) + 1. For example, positions 0, 1 and 4 give the new row 5. New rows start
        // active with status Desconhecido, an empty message and zero failures, and RETURNING hands
        // back the new Id.
        cmd.CommandText =
            """
            INSERT INTO DbMonitors (Name, Provider, Host, Port, Database, UserName, PasswordProtected, Mode, Script,
                        IntervalSeconds, TimeoutSeconds, Direction, WarnThreshold, CritThreshold,
                        Position, IsActive, LastStatus, LastMessage, ConsecutiveFailures)
            VALUES ($name, $provider, $host, $port, $database, $user, $senha, $mode, $script,
                    $intervalo, $timeout, $direcao, $aviso, $critico,
                    (SELECT COALESCE(MAX(Position), -1) + 1 FROM DbMonitors), 1, $status, '', 0)
            RETURNING Id;
            """;
        // The with-expression builds a copy carrying the trimmed name, leaving the caller's cfg
        // unchanged. The password is stored exactly as supplied.
        PreencherCampos(cmd, cfg with { Name = nome });
        cmd.Parameters.AddWithValue("$status", (int)HostStatus.Desconhecido);

        // SQLite error 19 is a constraint violation. Any such violation, including a same-name
        // insert that slips in between the pre-check and this statement, is reported with the
        // duplicate-name message.
        try
        {
            var id = (long)(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false))!;
            var gravado = await LerUmAsync(conn, id, ct).ConfigureAwait(false);
            return new DbSaveResult(gravado);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            return new DbSaveResult(null, MsgNomeDuplicado);
        }
    }

    public async Task<DbSaveResult> UpdateAsync(DbMonitorConfig cfg, CancellationToken ct = default)
    {
        var erros = DbMonitorValidator.Validar(cfg);
        if (erros.Count > 0)
            return new DbSaveResult(null, string.Join(" ", erros));

        var nome = cfg.Name.Trim();

        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        // The current row is read first, both to report an unknown Id and to supply the stored
        // password when none is sent.
        var atual = await LerUmAsync(conn, cfg.Id, ct).ConfigureAwait(false);
        if (atual is null)
            return new DbSaveResult(null, "Monitor não encontrado.");

        // Passing cfg.Id excludes the monitor itself, so saving it again with its own name, even
        // in different letter case, is not a duplicate.
        if (await NomeExisteAsync(conn, nome, cfg.Id, ct).ConfigureAwait(false))
            return new DbSaveResult(null, MsgNomeDuplicado);

        // Senha vazia na edição = manter a que já está gravada.
        var senha = string.IsNullOrEmpty(cfg.PasswordProtected)
            ? atual.PasswordProtected
            : cfg.PasswordProtected;

        await using var cmd = conn.CreateCommand();
        // Any edit also resets the runtime state. Status becomes Desconhecido if the row is active
        // or Inativo if not, the last-check fields are cleared and failures return to 0. Position
        // and IsActive are left untouched.
        cmd.CommandText =
            """
            UPDATE DbMonitors
               SET Name = $name, Provider = $provider, Host = $host, Port = $port, Database = $database,
                   UserName = $user, PasswordProtected = $senha, Mode = $mode, Script = $script,
                   IntervalSeconds = $intervalo, TimeoutSeconds = $timeout, Direction = $direcao,
                   WarnThreshold = $aviso, CritThreshold = $critico,
                   LastStatus = CASE WHEN IsActive = 1 THEN $desconhecido ELSE $inativo END,
                   LastCheckAt = NULL, LastLatencyMs = NULL, LastValue = NULL, LastMessage = '',
                   ConsecutiveFailures = 0
             WHERE Id = $id;
            """;
        // Binds the resolved senha, so an empty password in the input rewrites the existing stored
        // value rather than blanking it.
        PreencherCampos(cmd, cfg with { Name = nome, PasswordProtected = senha });
        cmd.Parameters.AddWithValue("$id", cfg.Id);
        cmd.Parameters.AddWithValue("$desconhecido", (int)HostStatus.Desconhecido);
        cmd.Parameters.AddWithValue("$inativo", (int)HostStatus.Inativo);

        // Applies the same code-19 mapping as AddAsync.
        try
        {
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            return new DbSaveResult(null, MsgNomeDuplicado);
        }

        // Re-reading returns the full stored row, including Position and IsActive, which this
        // UPDATE does not set.
        var gravado = await LerUmAsync(conn, cfg.Id, ct).ConfigureAwait(false);
        return new DbSaveResult(gravado);
    }

    public async Task RemoveAsync(long id, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Only the monitor row is deleted. This method issues no statement against DbCheckLog.
        cmd.CommandText = "DELETE FROM DbMonitors WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task SetActiveAsync(long id, bool ativo, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Switching either way clears latency, value, message and the failure count but keeps
        // LastCheckAt. Status follows the same rule as UpdateAsync's CASE: Desconhecido when
        // active, Inativo when not.
        cmd.CommandText =
            """
            UPDATE DbMonitors
               SET IsActive = $ativo, LastStatus = $status,
                   LastLatencyMs = NULL, LastValue = NULL, LastMessage = '', ConsecutiveFailures = 0
             WHERE Id = $id;
            """;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$ativo", ativo ? 1 : 0);
        cmd.Parameters.AddWithValue("$status", (int)(ativo ? HostStatus.Desconhecido : HostStatus.Inativo));
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Atualiza o estado atual do monitor com o resultado da última execução.</summary>
    public async Task SaveCheckAsync(long id, DbCheckResult resultado, DateTime verificadoEm,
        CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The IsActive = 1 filter turns a result for a deactivated monitor into a no-op, leaving
        // the Inativo state from SetActiveAsync intact. An unknown Id also updates nothing and
        // raises no error.
        cmd.CommandText =
            """
            UPDATE DbMonitors
               SET LastStatus = $status, LastCheckAt = $em, LastLatencyMs = $lat, LastValue = $valor,
                   LastMessage = $msg, ConsecutiveFailures = $falhas
             WHERE Id = $id AND IsActive = 1;
            """;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$status", (int)resultado.Status);
        cmd.Parameters.AddWithValue("$em", HostRepository.ParaTexto(verificadoEm));
        // The cast to object? gives both operands of ?? a common type, so a null latency or value
        // is bound as SQL NULL.
        cmd.Parameters.AddWithValue("$lat", (object?)resultado.LatencyMs ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$valor", (object?)resultado.Value ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$msg", resultado.Message);
        // The failure count is stored as the caller computed it, and this method does not
        // increment it.
        cmd.Parameters.AddWithValue("$falhas", resultado.ConsecutiveFailures);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async Task AddLogAsync(long id, DbCheckResult resultado, DateTime verificadoEm,
        CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Unlike SaveCheckAsync, the entry is appended whether or not the monitor is active, and
        // the MonitorId is not checked against DbMonitors here.
        cmd.CommandText =
            """
            INSERT INTO DbCheckLog (MonitorId, CheckedAt, Status, LatencyMs, Value, Message)
            VALUES ($id, $em, $status, $lat, $valor, $msg);
            """;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$em", HostRepository.ParaTexto(verificadoEm));
        cmd.Parameters.AddWithValue("$status", (int)resultado.Status);
        cmd.Parameters.AddWithValue("$lat", (object?)resultado.LatencyMs ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$valor", (object?)resultado.Value ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$msg", resultado.Message);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Entradas mais recentes do log, da mais nova para a mais antiga.</summary>
    public async Task<IReadOnlyList<DbCheckLogEntry>> GetRecentLogsAsync(long id, int limite = 100,
        CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Newest CheckedAt text comes first, with Id DESC ordering entries that share a timestamp.
        // SQLite treats a negative LIMIT as no limit.
        cmd.CommandText =
            """
            SELECT Id, MonitorId, CheckedAt, Status, LatencyMs, Value, Message
              FROM DbCheckLog WHERE MonitorId = $id
             ORDER BY CheckedAt DESC, Id DESC LIMIT $limite;
            """;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$limite", limite);

        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var lista = new List<DbCheckLogEntry>();
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            // Ordinals follow this SELECT list. Message may come back as null here, whereas Mapear
            // reads LastMessage as a non-null string.
            lista.Add(new DbCheckLogEntry(
                r.GetInt64(0), r.GetInt64(1),
                HostRepository.DeTexto(r.GetString(2)),
                (HostStatus)r.GetInt32(3),
                r.IsDBNull(4) ? null : r.GetInt64(4),
                r.IsDBNull(5) ? null : r.GetInt64(5),
                r.IsDBNull(6) ? null : r.GetString(6)));
        }
        return lista;
    }

    /// <summary>Apaga entradas do log mais antigas que <paramref name="idade"/>. Retorna o total removido.</summary>
    public async Task<int> PurgeLogsOlderThanAsync(TimeSpan idade, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM DbCheckLog WHERE CheckedAt < $limite;";
        // The cutoff is DateTime.UtcNow minus idade, formatted by ParaTexto and compared with
        // CheckedAt as text. For example, with idade of 7 days, rows stamped before that moment
        // are deleted, and the deleted-row count is returned.
        cmd.Parameters.AddWithValue("$limite", HostRepository.ParaTexto(DateTime.UtcNow - idade));
        return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Total de entradas no log.</summary>
    public async Task<long> CountLogsAsync(CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM DbCheckLog;";
        var total = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // COUNT(*) always yields one row. The null fallback only keeps the cast from failing.
        return (long)(total ?? 0L);
    }

    /// <summary>
    /// Takes an already open connection, so AddAsync and UpdateAsync can read back on the same
    /// connection they wrote with.
    /// </summary>
    private static async Task<DbMonitorConfig?> LerUmAsync(SqliteConnection conn, long id, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT " + Colunas + " FROM DbMonitors WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        return await r.ReadAsync(ct).ConfigureAwait(false) ? Mapear(r) : null;
    }

    private static async Task<bool> NomeExisteAsync(SqliteConnection conn, string nome, long? ignorarId,
        CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        // NOCASE in SQLite folds only ASCII letters, so names that differ only in the case of
        // accented letters count as different.
        cmd.CommandText = "SELECT COUNT(*) FROM DbMonitors WHERE Name = $nome COLLATE NOCASE AND Id <> $id;";
        cmd.Parameters.AddWithValue("$nome", nome);
        cmd.Parameters.AddWithValue("$id", ignorarId ?? -1);
        var total = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return (long)(total ?? 0L) > 0;
    }

    /// <summary>
    /// Binds the parameters shared by the INSERT and the UPDATE. Each statement then adds its own,
    /// such as $status, $id, $desconhecido and $inativo.
    /// </summary>
    private static void PreencherCampos(SqliteCommand cmd, DbMonitorConfig c)
    {
        cmd.Parameters.AddWithValue("$name", c.Name);
        cmd.Parameters.AddWithValue("$provider", (int)c.Provider);
        cmd.Parameters.AddWithValue("$host", c.Host);
        cmd.Parameters.AddWithValue("$port", c.Port);
        cmd.Parameters.AddWithValue("$database", c.Database);
        cmd.Parameters.AddWithValue("$user", c.UserName);
        cmd.Parameters.AddWithValue("$senha", c.PasswordProtected);
        cmd.Parameters.AddWithValue("$mode", (int)c.Mode);
        cmd.Parameters.AddWithValue("$script", c.Script);
        cmd.Parameters.AddWithValue("$intervalo", c.IntervalSeconds);
        cmd.Parameters.AddWithValue("$timeout", c.TimeoutSeconds);
        cmd.Parameters.AddWithValue("$direcao", (int)c.Direction);
        // A missing threshold is stored as NULL, and Mapear reads NULL back as null.
        cmd.Parameters.AddWithValue("$aviso", (object?)c.WarnThreshold ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$critico", (object?)c.CritThreshold ?? DBNull.Value);
    }

    /// <summary>
    /// Enum columns are cast from their stored integers without a range check. Any nonzero IsActive
    /// counts as true, and nullable columns are tested with IsDBNull before reading.
    /// </summary>
    private static DbMonitorConfig Mapear(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        Name = r.GetString(1),
        Provider = (DbProvider)r.GetInt32(2),
        Host = r.GetString(3),
        Port = r.GetInt32(4),
        Database = r.GetString(5),
        UserName = r.GetString(6),
        PasswordProtected = r.GetString(7),
        Mode = (DbMonitorMode)r.GetInt32(8),
        Script = r.GetString(9),
        IntervalSeconds = r.GetInt32(10),
        TimeoutSeconds = r.GetInt32(11),
        Direction = (ThresholdDirection)r.GetInt32(12),
        WarnThreshold = r.IsDBNull(13) ? null : r.GetInt64(13),
        CritThreshold = r.IsDBNull(14) ? null : r.GetInt64(14),
        Position = r.GetInt32(15),
        IsActive = r.GetInt32(16) != 0,
        LastStatus = (HostStatus)r.GetInt32(17),
        LastCheckAt = r.IsDBNull(18) ? null : HostRepository.DeTexto(r.GetString(18)),
        LastLatencyMs = r.IsDBNull(19) ? null : r.GetInt64(19),
        LastValue = r.IsDBNull(20) ? null : r.GetInt64(20),
        LastMessage = r.GetString(21),
        ConsecutiveFailures = r.GetInt32(22),
    };
}
