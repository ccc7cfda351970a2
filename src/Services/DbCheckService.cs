using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using Networmonitor.Models;
using Npgsql;

namespace Networmonitor.Services;

/// <summary>
/// Faz uma verificação de um monitor de banco: abre a conexão e roda o teste do motor (Conexão),
/// a contagem (Contagem) ou o script (Execução), tudo dentro de <c>TimeoutSeconds</c>. Falhas e
/// leituras críticas seguem a mesma tolerância do <see cref="CheckService"/>.
/// </summary>
public sealed class DbCheckService
{
    private const string MsgLogin = "Usuário ou senha inválidos.";

    private readonly IDbConnectionFactory _fabrica;
    private readonly ISecretProtector _protetor;

    public DbCheckService(IDbConnectionFactory fabrica, ISecretProtector protetor)
    {
        _fabrica = fabrica;
        _protetor = protetor;
    }

    /// <summary>
    /// Verifica o banco agora. O cancelamento por <paramref name="ct"/> não é falha: propaga.
    /// </summary>
    public async Task<DbCheckResult> CheckAsync(DbMonitorConfig cfg, int failuresToRed, CancellationToken ct)
    {
        var anterior = cfg.ToState();
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limite.CancelAfter(TimeSpan.FromSeconds(cfg.TimeoutSeconds));
        var relogio = Stopwatch.StartNew();
        object? lido;
        try
        {
            await using var conn = _fabrica.Create(cfg, _protetor.Unprotect(cfg.PasswordProtected));
            await conn.OpenAsync(limite.Token).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandTimeout = cfg.TimeoutSeconds;
            cmd.CommandText = cfg.Mode == DbMonitorMode.Connection ? _fabrica.ProbeSql(cfg.Provider) ?? "" : cfg.Script;
            if (cfg.Mode == DbMonitorMode.Execute)
                lido = await cmd.ExecuteNonQueryAsync(limite.Token).ConfigureAwait(false);
            else
                lido = cmd.CommandText.Length == 0 ? null : await cmd.ExecuteScalarAsync(limite.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ct.IsCancellationRequested)
        {
            // O chamador cancelou: seja qual for a exceção do driver, sai como cancelamento.
            throw new OperationCanceledException(ex.Message, ex, ct);
        }
        catch (Exception ex)
        {
            return Falha(anterior, failuresToRed, Mensagem(ex, cfg, limite.IsCancellationRequested), null, null, true);
        }
        long latencia = relogio.ElapsedMilliseconds;

        if (cfg.Mode == DbMonitorMode.Connection)
            return new DbCheckResult(HostStatus.Online, latencia, null, "Conexão estabelecida.", 0, false);
        if (cfg.Mode == DbMonitorMode.Execute)
            return new DbCheckResult(HostStatus.Online, latencia, null, "Script executado.", 0, false);

        if (Inteiro(lido) is not long valor)
            return Falha(anterior, failuresToRed, "O script não devolveu um número inteiro.", latencia, null, true);

        var texto = valor.ToString(CultureInfo.InvariantCulture);
        if (Atingiu(cfg.Direction, valor, cfg.CritThreshold) is long critico)
            return Falha(anterior, failuresToRed, $"Valor {texto}: limite crítico ({critico}) atingido", latencia, valor, false);
        if (Atingiu(cfg.Direction, valor, cfg.WarnThreshold) is long aviso)
            return new DbCheckResult(HostStatus.Atencao, latencia, valor, $"Valor {texto}: limite de aviso ({aviso}) atingido", 0, false);
        return new DbCheckResult(HostStatus.Online, latencia, valor, $"Valor {texto}", 0, false);
    }

    /// <summary>O limite, quando o valor chegou nele (acima: igual ou maior; abaixo: igual ou menor); nulo = limite não definido ou não atingido.</summary>
    private static long? Atingiu(ThresholdDirection direcao, long valor, long? limite) =>
        limite is long l && (direcao == ThresholdDirection.Below ? valor <= l : valor >= l) ? l : null;

    /// <summary>
    /// Falha ou leitura crítica: dentro da tolerância mantém o status anterior (ou Atenção) com o
    /// contador " (n/máx)"; a partir de <paramref name="failuresToRed"/> falhas seguidas, SemAcesso.
    /// </summary>
    private static DbCheckResult Falha(HostCheckState anterior, int failuresToRed, string mensagem,
        long? latencia, long? valor, bool falhou)
    {
        int falhas = anterior.ConsecutiveFailures + 1;
        int limite = Math.Max(1, failuresToRed);
        if (falhas >= limite)
            return new DbCheckResult(HostStatus.SemAcesso, latencia, valor, mensagem, falhas, falhou);
        return new DbCheckResult(anterior.StatusNaTolerancia, latencia, valor, $"{mensagem} ({falhas}/{limite})", falhas, falhou);
    }

    /// <summary>O número inteiro devolvido pelo script, ou nulo quando não é um.</summary>
    private static long? Inteiro(object? lido) => lido switch
    {
        long or int or short or byte or sbyte or ushort or uint => Convert.ToInt64(lido, CultureInfo.InvariantCulture),
        ulong u when u <= long.MaxValue => (long)u,
        decimal d when d == decimal.Truncate(d) && d is >= long.MinValue and <= long.MaxValue => (long)d,
        double d when double.IsInteger(d) && Math.Abs(d) < 9e18 => (long)d,
        float f when float.IsInteger(f) && Math.Abs(f) < 9e18f => (long)f,
        string s when long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) => n,
        _ => null,
    };

    /// <summary>Traduz a exceção do driver na mensagem mostrada no cartão.</summary>
    private static string Mensagem(Exception ex, DbMonitorConfig cfg, bool estourouTempo)
    {
        if (estourouTempo || Cadeia(ex).Any(e => e is TimeoutException))
            return $"Tempo limite de {cfg.TimeoutSeconds} s esgotado.";

        bool login = ex switch
        {
            PostgresException p => p.SqlState is PostgresErrorCodes.InvalidPassword or PostgresErrorCodes.InvalidAuthorizationSpecification,
            MySqlException m => m.ErrorCode == MySqlErrorCode.AccessDenied,
            FbException f => f.ErrorCode == 335544472, // isc_login
            _ => false,
        };
        if (login) return MsgLogin;

        bool conexao = Cadeia(ex).Any(e => e is SocketException) || ex switch
        {
            MySqlException m => m.ErrorCode == MySqlErrorCode.UnableToConnectToHost,
            FbException f => f.ErrorCode == 335544721, // isc_network_error
            SqliteException s => s.SqliteErrorCode == 14, // SQLITE_CANTOPEN
            _ => false,
        };
        return conexao ? $"Não foi possível conectar a {cfg.Host}:{cfg.Port}." : ex.Message;
    }

    private static IEnumerable<Exception> Cadeia(Exception ex)
    {
        for (Exception? e = ex; e is not null; e = e.InnerException) yield return e;
    }
}
