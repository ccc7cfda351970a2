/*
 * Writes and reads check results in the SQLite CheckLog table. Each method opens its own
 * connection through Database.OpenAsync, runs one parameterized command, and disposes both when it
 * returns. Timestamps are turned into text with HostRepository.ParaTexto when stored and back with
 * DeTexto when read, so the SQL ordering and the purge cutoff compare those stored strings.
 */
using Microsoft.Data.Sqlite;
using Networmonitor.Models;

namespace Networmonitor.Services;

/// <summary>
/// Acesso à tabela <c>CheckLog</c>, o diário das verificações: todo Online,
/// Atenção ou Sem acesso obtido em uma varredura ganha uma linha.
/// </summary>
public sealed class CheckLogRepository
{
    private Database _db;
    public CheckLogRepository(Database db) { _db = db; }

    /// <summary>Registra uma entrada do resultado de uma verificação.</summary>
    public async Task AddAsync(long hostId, CheckResult resultado, DateTime verificadoEm,
        CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO CheckLog (HostId, CheckedAt, Status, LatencyMs, Detail)
            VALUES ($host, $em, $status, $lat, $detalhe);
            """;
        cmd.Parameters.AddWithValue("$host", hostId);
        cmd.Parameters.AddWithValue("$em", HostRepository.ParaTexto(verificadoEm));
        cmd.Parameters.AddWithValue("$status", (int)resultado.Status);
        // A null latency is written as SQL NULL through DBNull.Value, and GetRecentAsync reads it
        // back as null.
        cmd.Parameters.AddWithValue("$lat", (object?)resultado.LatencyMs ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$detalhe", resultado.Reason);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Até <paramref name="limite"/> entradas de um host, da mais recente para a mais antiga.
    /// </summary>
    public async Task<IReadOnlyList<CheckLogEntry>> GetRecentAsync(long hostId, int limite = 100,
        CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // Entries with the same CheckedAt are ordered by higher Id first, so the result order is
        // stable.
        cmd.CommandText = """
            SELECT Id, HostId, CheckedAt, Status, LatencyMs, Detail
              FROM CheckLog WHERE HostId = $host
             ORDER BY CheckedAt DESC, Id DESC LIMIT $limite;
            """;
        cmd.Parameters.AddWithValue("$host", hostId);
        // The limite value goes straight into LIMIT.
        cmd.Parameters.AddWithValue("$limite", limite);
        await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var lista = new List<CheckLogEntry>();
        while (await r.ReadAsync(ct).ConfigureAwait(false))
        {
            // The reader indexes follow the SELECT column order. Status is cast back from the int
            // that AddAsync stored, and LatencyMs and Detail may be NULL.
            lista.Add(new CheckLogEntry(
                r.GetInt64(0), r.GetInt64(1),
                HostRepository.DeTexto(r.GetString(2)),
                (HostStatus)r.GetInt32(3),
                r.IsDBNull(4) ? null : r.GetInt64(4),
                r.IsDBNull(5) ? null : r.GetString(5)));
        }
        // A host with no entries gets an empty list, not null.
        return lista;
    }

    /// <summary>
    /// Remove entradas mais antigas que <paramref name="idade"/>, em todos os hosts.
    /// </summary>
    public async Task<int> PurgeOlderThanAsync(TimeSpan idade, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM CheckLog WHERE CheckedAt < $limite;";
        // The cutoff is the local clock minus idade. For example, an idade of 30 days removes
        // every entry whose CheckedAt text sorts before now minus 30 days.
        cmd.Parameters.AddWithValue("$limite",
            HostRepository.ParaTexto(DateTime.Now - idade));
        // Returns the number of deleted rows.
        return await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Total de entradas.</summary>
    public async Task<long> CountAsync(CancellationToken ct = default)
    {
        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM CheckLog;";
        // COUNT(*) comes back as a 64-bit integer, and the ?? 0L only covers a null scalar.
        return (long)(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) ?? 0L);
    }
}
