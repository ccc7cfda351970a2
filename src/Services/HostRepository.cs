/*
 * Stores and reads the monitored addresses in the SQLite Hosts table, turning each row into a
 * MonitoredHost. Every public method opens and disposes its own connection through Database. Add
 * and update first load all rows with LerTodosAsync and reject duplicates in memory. They still
 * catch SQLite error 19 and report it as the same duplicate message. Changing the address or the
 * active flag resets the status columns, and SaveCheckAsync writes probe results only into rows
 * that are still active. Timestamps are stored as UTC round-trip text by ParaTexto and read back
 * as local time by DeTexto.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Networmonitor.Models;

namespace Networmonitor.Services;

/// <summary>Camada de dados dos endereços monitorados (tabela Hosts).</summary>
/// <remarks>
/// Cada chamada abre e descarta a própria conexão: o pool de conexões do
/// SQLite é barato, e evita conexão presa entre o sondador (thread de fundo)
/// e a UI.
/// </remarks>
public sealed class HostRepository
{
    /// <summary>
    /// Source of opened connections; the repository holds no connection between calls.
    /// </summary>
    private readonly Database _db;

    /// <summary>
    /// Mapear reads columns by position, so this order must match its indexes; adding or reordering
    /// a column means changing both.
    /// </summary>
    private const string Colunas =
        "Id, Address, Host, Port, Scheme, Position, IsActive, " +
        "LastStatus, LastCheckAt, LastLatencyMs, ConsecutiveFailures";

    /// <summary>
    /// Returned both when the in-memory check finds a match and when SQLite rejects the write with
    /// a constraint error.
    /// </summary>
    private const string MsgDuplicado = "Este endereço já está cadastrado.";

    public HostRepository(Database db) => _db = db;

    /// <summary>Lista todos os hosts, respeitando a ordem de exibição.</summary>
    public async Task<IReadOnlyList<MonitoredHost>> GetAllAsync(CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        return await LerTodosAsync(conn, ct).ConfigureAwait(false);
    }

    /// <summary>Busca um host pelo id, ou <c>null</c> se não existir (ex.: foi removido).</summary>
    public async Task<MonitoredHost?> GetAsync(long id, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT {Colunas} FROM Hosts WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", id);

        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // Only the first row is read; when no row matches, the result is null.
        return await r.ReadAsync(ct).ConfigureAwait(false) ? Mapear(r) : null;
    }

    /// <summary>Acrescenta um host, verificando duplicidade antes do INSERT.</summary>
    public async Task<HostSaveResult> AddAsync(ParsedAddress endereco, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);

        // This single list feeds both the duplicate check and the next Position value.
        var existentes = await LerTodosAsync(conn, ct).ConfigureAwait(false);
        if (Duplicado(existentes, endereco, null))
            return new HostSaveResult(null, MsgDuplicado);

        // The new host goes after the highest position. For example, positions 0, 1 and 4 give 5,
        // and an empty table gives 0. Gaps left by removals are not reused.
        var pos = existentes.Count == 0 ? 0 : existentes.Max(h => h.Position) + 1;

        await using var cmd = conn.CreateCommand();
        cmd.CommandText =
            @"INSERT INTO Hosts (Address, Host, Port, Scheme, Position, IsActive, LastStatus, ConsecutiveFailures)
VALUES ($address, $host, $port, $scheme, $pos, 1, $status, 0)
RETURNING Id;";
        PreencherEndereco(cmd, endereco);
        cmd.Parameters.AddWithValue("$pos", pos);
        // A new row starts as Desconhecido with no check time, no latency and zero failures until
        // the prober writes a result.
        cmd.Parameters.AddWithValue("$status", (int)HostStatus.Desconhecido);

        try
        {
            // RETURNING Id makes ExecuteScalar yield the new row id. The added host is then
            // re-read through GetAsync, which opens a second connection.
            var id = (long)(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false))!;
            var adicionado = await GetAsync(id, ct).ConfigureAwait(false);
            return new HostSaveResult(adicionado, null);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19) // SQLITE_CONSTRAINT
        {
            // A constraint violation that the in-memory check missed, for example a row inserted
            // after the list was read, is reported as a duplicate instead of throwing.
            return new HostSaveResult(null, MsgDuplicado);
        }
    }

    /// <summary>
    /// Troca o endereço mantendo o histórico. Se o alvo mudou, o status é
    /// recalculado do zero — o histórico antigo descreve outro equipamento.
    /// </summary>
    public async Task<HostSaveResult> UpdateAddressAsync(long id, ParsedAddress endereco, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);

        var existentes = await LerTodosAsync(conn, ct).ConfigureAwait(false);
        // An unknown id gets an explicit message instead of an UPDATE that silently touches no
        // rows.
        if (existentes.All(h => h.Id != id))
            return new HostSaveResult(null, "Endereço não encontrado.");

        // Passing id excludes the host itself, so saving a host with its own unchanged address
        // does not count as a duplicate.
        if (Duplicado(existentes, endereco, id))
            return new HostSaveResult(null, MsgDuplicado);

        await using var cmd = conn.CreateCommand();
        // The check fields are cleared because they describe the old target. An inactive host
        // keeps Inativo so it does not look like it is waiting for a probe.
        cmd.CommandText =
            @"UPDATE Hosts
   SET Address = $address, Host = $host, Port = $port, Scheme = $scheme,
       LastStatus = CASE WHEN IsActive = 1 THEN $desconhecido ELSE $inativo END,
       LastCheckAt = NULL, LastLatencyMs = NULL, ConsecutiveFailures = 0
 WHERE Id = $id;";
        PreencherEndereco(cmd, endereco);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$desconhecido", (int)HostStatus.Desconhecido);
        cmd.Parameters.AddWithValue("$inativo", (int)HostStatus.Inativo);

        try
        {
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            return new HostSaveResult(null, MsgDuplicado);
        }

        // If the row no longer exists at this read, the result has a null host and no message.
        var atualizado = await GetAsync(id, ct).ConfigureAwait(false);
        return new HostSaveResult(atualizado, null);
    }

    /// <summary>
    /// Removing an id that does not exist raises no error; zero affected rows is ignored.
    /// </summary>
    public async Task RemoveAsync(long id, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM Hosts WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Ativa/desativa um host. Ao reativar, volta a aguardar o primeiro
    /// resultado: o status anterior pode estar defasado do tempo em que ficou pausado.
    /// </summary>
    public async Task SetActiveAsync(long id, bool ativo, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Only latency and the failure count are cleared here, and LastCheckAt is left as it was,
        // unlike in UpdateAddressAsync. Activating sets Desconhecido and deactivating sets
        // Inativo.
        cmd.CommandText =
            @"UPDATE Hosts
   SET IsActive = $ativo, LastStatus = $status,
       LastLatencyMs = NULL, ConsecutiveFailures = 0
 WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$ativo", ativo ? 1 : 0);
        cmd.Parameters.AddWithValue("$status", ativo ? (int)HostStatus.Desconhecido : (int)HostStatus.Inativo);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Grava o último resultado do sondador no próprio host. Só atualiza se
    /// ele continuar ativo: se foi desativado durante o teste, o resultado é descartado.
    /// </summary>
    public async Task SaveCheckAsync(long id, CheckResult resultado, System.DateTime verificadoEm, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // The IsActive = 1 filter makes a probe that finishes after deactivation update zero rows,
        // so its result is dropped without an error.
        cmd.CommandText =
            @"UPDATE Hosts
   SET LastStatus = $status, LastCheckAt = $em, LastLatencyMs = $lat, ConsecutiveFailures = $falhas
 WHERE Id = $id AND IsActive = 1;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$status", (int)resultado.Status);
        cmd.Parameters.AddWithValue("$em", ParaTexto(verificadoEm));
        // A missing latency is bound as DBNull, so Mapear reads the column back as null.
        cmd.Parameters.AddWithValue("$lat", (object?)resultado.LatencyMs ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$falhas", resultado.ConsecutiveFailures);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    // ---- auxiliares ---------------------------------------------------

    private static bool Duplicado(IEnumerable<MonitoredHost> existentes, ParsedAddress novo, long? ignorarId) =>
        existentes.Any(h => h.Id != ignorarId &&
                            (string.Equals(h.Address, novo.Original, System.StringComparison.OrdinalIgnoreCase)
                             || h.ToParsed().Key == novo.Key));

    /// <summary>
    /// Binds the four address parameters shared by INSERT and UPDATE; a missing port or scheme
    /// becomes SQL NULL.
    /// </summary>
    private static void PreencherEndereco(SqliteCommand cmd, ParsedAddress e)
    {
        cmd.Parameters.AddWithValue("$address", e.Original);
        cmd.Parameters.AddWithValue("$host", e.Host);
        cmd.Parameters.AddWithValue("$port", (object?)e.Port ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$scheme", (object?)e.Scheme ?? System.DBNull.Value);
    }

    private static async Task<List<MonitoredHost>> LerTodosAsync(SqliteConnection conn, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        // Id breaks ties between equal positions, so the order stays stable and matches what
        // AddAsync assumes when it computes the next position.
        cmd.CommandText = $"SELECT {Colunas} FROM Hosts ORDER BY Position, Id;";

        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var lista = new List<MonitoredHost>();
        while (await r.ReadAsync(ct).ConfigureAwait(false))
            lista.Add(Mapear(r));
        return lista;
    }

    /// <summary>
    /// Nullable columns are tested with IsDBNull before they are read. Any non-zero IsActive counts
    /// as true, and LastStatus is cast directly to HostStatus without validation.
    /// </summary>
    private static MonitoredHost Mapear(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        Address = r.GetString(1),
        Host = r.GetString(2),
        Port = r.IsDBNull(3) ? null : r.GetInt32(3),
        Scheme = r.IsDBNull(4) ? null : r.GetString(4),
        Position = r.GetInt32(5),
        IsActive = r.GetInt32(6) != 0,
        LastStatus = (HostStatus)r.GetInt32(7),
        LastCheckAt = r.IsDBNull(8) ? null : DeTexto(r.GetString(8)),
        LastLatencyMs = r.IsDBNull(9) ? null : r.GetInt64(9),
        ConsecutiveFailures = r.GetInt32(10),
    };

    /// <summary>Texto estável (ISO-8601 em UTC): ordena e compara como string no SQLite.</summary>
    internal static string ParaTexto(System.DateTime data) =>
        data.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind keeps the UTC marker written by the "o" format, so the value is parsed as UTC
    /// and only then converted to local time by ToLocalTime.
    /// </summary>
    internal static System.DateTime DeTexto(string texto) =>
        System.DateTime.Parse(texto, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
            .ToLocalTime();
}
