/*
 * Stores application settings as key–value text rows in the Settings table and caches the latest
 * AppSettings for readers. LoadAsync parses every known key, falls back to defaults, clamps low
 * numbers and publishes the result. SaveAsync validates, upserts every key in one transaction,
 * then publishes and raises Changed.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Networmonitor.Models;

namespace Networmonitor.Services;

/// <summary>Pares chave–valor na tabela Settings.</summary>
public sealed class SettingsService
{
    /// <summary>
    /// The Volatile read pairs with the Volatile.Write calls, so another thread reading Current
    /// sees the whole record published by LoadAsync or SaveAsync.
    /// </summary>
    public AppSettings Current =>
        Volatile.Read(in _atual);

    public SettingsService(Database db)
    {
        _db = db;
        _atual = new AppSettings();
    }

    /// <summary>Disparado sempre que se grava — a janela reage sem tocar na BB.</summary>
    public event EventHandler<AppSettings>? Changed;

    public async Task<AppSettings> LoadAsync(CancellationToken ct = default)
    {
        var valores = new Dictionary<string, string>();
        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT Key, Value FROM Settings;";
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
            {
                valores[r.GetString(0)] = r.GetString(1);
            }
        }

        // Valores em falta ou fora do intervalo voltam ao padrão.
        var d = new AppSettings();
        // Each field falls back to the default-constructed value when its key is absent or
        // unparsable; for example, a stored TimeoutMs of "abc" yields d.TimeoutMs.
        var cfg = new AppSettings
        {
            IntervalSeconds = Int(valores, Chave.Intervalo, d.IntervalSeconds),
            TimeoutMs = Int(valores, Chave.Timeout, d.TimeoutMs),
            SlowThresholdMs = Int(valores, Chave.Lentidao, d.SlowThresholdMs),
            FailuresToRed = Int(valores, Chave.Falhas, d.FailuresToRed),
            AlwaysOnTop = Bool(valores, Chave.SempreNoTopo, d.AlwaysOnTop),
            MinimizeToTray = Bool(valores, Chave.MinimizarBandeja, d.MinimizeToTray),
            StartWithWindows = Bool(valores, Chave.IniciarComWindows, d.StartWithWindows),
            NotifyOnChange = Bool(valores, Chave.Avisar, d.NotifyOnChange),
            KeepHistory = Bool(valores, Chave.Historico, d.KeepHistory),
            PlaySound = Bool(valores, Chave.Som, d.PlaySound),
            CompactMode = Bool(valores, Chave.Compacto, d.CompactMode),
        };
        // Only lower bounds are enforced: an IntervalSeconds of 3 is replaced by the default,
        // while any large value passes through; the with expression keeps the booleans as parsed.
        cfg = cfg with
        {
            IntervalSeconds = cfg.IntervalSeconds < 5 ? d.IntervalSeconds : cfg.IntervalSeconds,
            TimeoutMs = cfg.TimeoutMs < 100 ? d.TimeoutMs : cfg.TimeoutMs,
            SlowThresholdMs = cfg.SlowThresholdMs < 1 ? d.SlowThresholdMs : cfg.SlowThresholdMs,
            FailuresToRed = cfg.FailuresToRed < 1 ? d.FailuresToRed : cfg.FailuresToRed,
        };
        // Current and the returned value are the same cleaned record; Changed is not raised on
        // load.
        Volatile.Write(ref _atual, cfg);
        return cfg;
    }

    public async Task SaveAsync(AppSettings cfg, CancellationToken ct = default)
    {
        // Recusar aqui dá uma barreira para todos os chamadores, não apenas para o ViewModel.
        var erros = cfg.Validate();
        // Validate's messages are joined with spaces into one exception message; when any error is
        // found nothing is written and Current stays as it was.
        if (erros.Count > 0)
        {
            throw new ArgumentException(string.Join(" ", erros), nameof(cfg));
        }

        // Integers are written in the invariant culture and booleans as "1"/"0", the same forms
        // Int and Bool read back.
        var pares = new[]
        {
            (Chave.Intervalo, Txt(cfg.IntervalSeconds)),
            (Chave.Timeout, Txt(cfg.TimeoutMs)),
            (Chave.Lentidao, Txt(cfg.SlowThresholdMs)),
            (Chave.Falhas, Txt(cfg.FailuresToRed)),
            (Chave.SempreNoTopo, Txt(cfg.AlwaysOnTop)),
            (Chave.MinimizarBandeja, Txt(cfg.MinimizeToTray)),
            (Chave.IniciarComWindows, Txt(cfg.StartWithWindows)),
            (Chave.Avisar, Txt(cfg.NotifyOnChange)),
            (Chave.Historico, Txt(cfg.KeepHistory)),
            (Chave.Som, Txt(cfg.PlaySound)),
            (Chave.Compacto, Txt(cfg.CompactMode)),
        };

        await using var conn = await _db.OpenAsync(ct).ConfigureAwait(false);
        await using (var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false))
        {
            // UPSERT por chave: repetível e idempotente.
            foreach (var (chave, valor) in pares)
            {
                await using var cmd = conn.CreateCommand();
                // Microsoft.Data.Sqlite rejects a command on a connection with a pending
                // transaction unless it is bound to that transaction; the cast holds only while
                // _db opens SqliteConnection instances.
                cmd.Transaction = (SqliteTransaction)tx;
                cmd.CommandText =
                    "INSERT INTO Settings (Key, Value) VALUES ($k, $v)\n" +
                    "ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;";
                cmd.Parameters.AddWithValue("$k", chave);
                cmd.Parameters.AddWithValue("$v", valor);
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            // If an upsert or the commit throws, the uncommitted transaction is disposed and
            // rolled back, so no key changes and the steps after it are skipped.
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }

        // Cache and event follow only a successful commit; handlers run synchronously, possibly
        // off the UI thread because of ConfigureAwait(false).
        Volatile.Write(ref _atual, cfg);
        Changed?.Invoke(this, cfg);
    }

    private static string Txt(int v) => v.ToString(CultureInfo.InvariantCulture);

    private static string Txt(bool v) => v ? "1" : "0";

    /// <summary>
    /// NumberStyles.Integer accepts surrounding whitespace and a leading sign, so " -3" parses to
    /// -3, which LoadAsync then clamps.
    /// </summary>
    private static int Int(Dictionary<string, string> d, string chave, int padrao) =>
        d.TryGetValue(chave, out var v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n
            : padrao;

    // Gravado como "0"/"1" — uma chave em falta mantém o padrão.
    private static bool Bool(Dictionary<string, string> d, string chave, bool padrao) =>
        d.TryGetValue(chave, out var v) ? v == "1" : padrao;

    /// <summary>
    /// These strings are the stored Key values; renaming one leaves existing rows unread, so that
    /// setting loads as its default.
    /// </summary>
    private static class Chave
    {
        public const string Intervalo = "IntervalSeconds";
        public const string Timeout = "TimeoutMs";
        public const string Lentidao = "SlowThresholdMs";
        public const string Falhas = "FailuresToRed";
        public const string SempreNoTopo = "AlwaysOnTop";
        public const string MinimizarBandeja = "MinimizeToTray";
        public const string IniciarComWindows = "StartWithWindows";
        public const string Avisar = "NotifyOnChange";
        public const string Historico = "KeepHistory";
        public const string Som = "PlaySound";
        public const string Compacto = "CompactMode";
    }

    private readonly Database _db;
    private AppSettings _atual;
}
