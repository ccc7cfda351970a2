using Networmonitor.Models;

namespace Networmonitor.Services;

/// <summary>
/// Conferência da configuração de um banco antes de salvar. A tela confere na hora de digitar
/// (para aparecer a mensagem do campo errado); este validador é a trava final, na hora de gravar,
/// para não ter caminho para o SQLite com configuração furada.
/// </summary>
public static class DbMonitorValidator
{
    public const int MaxScriptChars = 20000;

    /// <summary>Palavra-chave de instrução que altera dados ou estrutura. Proibida no modo Contagem.</summary>
    private static readonly HashSet<string> PalavrasQueAlteram = new(StringComparer.OrdinalIgnoreCase)
    {
        "INSERT", "UPDATE", "DELETE", "MERGE", "DROP", "ALTER", "CREATE",
        "TRUNCATE", "GRANT", "REVOKE", "EXECUTE", "CALL"
    };

    private const string MsgNaoSelect =
        "No modo Contagem o script deve ser um SELECT (ou WITH) que devolva um único número.";
    private const string MsgInstrucaoExtra =
        "No modo Contagem use uma única instrução: não pode haver outro comando depois do ';'.";
    private const string MsgAltera =
        "No modo Contagem o script só pode consultar dados (sem INSERT, UPDATE, DELETE, CREATE etc.). " +
        "Para alterar dados use o modo Script.";

    /// <summary>Lista de mensagens, vazia quando o monitor está certo.</summary>
    public static IReadOnlyList<string> Validar(DbMonitorConfig cfg)
    {
        var erros = new List<string>();

        // Name is assumed non-null; trimmed, it must be 1 to 60 characters.
        var nome = cfg.Name.Trim();
        if (nome.Length == 0) erros.Add("O nome é obrigatório.");
        else if (nome.Length > 60) erros.Add("O nome deve ter no máximo 60 caracteres.");

        if (!Enum.IsDefined(cfg.Provider)) erros.Add("Provedor inválido.");

        if (string.IsNullOrWhiteSpace(cfg.Host)) erros.Add("O servidor (host) é obrigatório.");
        else if (cfg.Host.Any(char.IsWhiteSpace)) erros.Add("O servidor não pode conter espaços.");

        if (cfg.Port is < 1 or > 65535) erros.Add("A porta deve estar entre 1 e 65535.");

        if (string.IsNullOrWhiteSpace(cfg.Database)) erros.Add("O banco de dados é obrigatório.");

        // SQLite uses a file, so only the server providers need a user.
        if (cfg.Provider != DbProvider.Sqlite && string.IsNullOrWhiteSpace(cfg.UserName))
            erros.Add("O usuário é obrigatório.");

        // The 10-second floor matches the Math.Max(10, ...) used when scheduling.
        if (cfg.IntervalSeconds is < 10 or > 86400)
            erros.Add("O intervalo deve estar entre 10 e 86400 segundos.");
        if (cfg.TimeoutSeconds is < 1 or > 120)
            erros.Add("O tempo limite deve estar entre 1 e 120 segundos.");
        else if (cfg.TimeoutSeconds >= cfg.IntervalSeconds)
            erros.Add("O tempo limite deve ser menor que o intervalo.");

        var erroScript = ValidarScript(cfg.Mode, cfg.Script);
        if (erroScript is not null) erros.Add(erroScript);

        // Thresholds are compared only when both are set. Example: Above with warning 100 and
        // critical 50 is refused.
        if (cfg.WarnThreshold is long aviso && cfg.CritThreshold is long critico)
        {
            if (cfg.Direction == ThresholdDirection.Above && aviso > critico)
                erros.Add("No modo 'acima do limite', o aviso não pode ser maior que o crítico.");
            if (cfg.Direction == ThresholdDirection.Below && aviso < critico)
                erros.Add("No modo 'abaixo do limite', o aviso não pode ser menor que o crítico.");
        }

        return erros;
    }

    /// <summary>
    /// Confere o script, que é o que define se o modo faz sentido. No modo Conexão não há script,
    /// por isso aqui retorna null de cara nesse modo.
    /// </summary>
    public static string? ValidarScript(DbMonitorMode modo, string? script)
    {
        if (modo == DbMonitorMode.Connection) return null;
        if (string.IsNullOrWhiteSpace(script)) return "O script é obrigatório neste modo.";
        // The length cap applies to every scripted mode, not only Count.
        if (script.Length > MaxScriptChars) return $"O script deve ter no máximo {MaxScriptChars} caracteres.";
        if (modo == DbMonitorMode.Count)
        {
            // The first-word check runs before the scan, so a script starting with a comment then
            // UPDATE gets the not-SELECT message.
            if (!ComecaComSelectOuWith(script)) return MsgNaoSelect;
            return AnalisarContagem(script);
        }
        return null;
    }

    /// <summary>
    /// Pula o transparente (espaço, aspas, comentário), marca qualquer instrução depois da primeira
    /// como erro e recusa palavras-chave que alteram dados.
    /// </summary>
    private static string? AnalisarContagem(string s)
    {
        var tam = s.Length;
        var i = 0;
        var acabouPrimeira = false;

        while (i < tam)
        {
            var c = s[i];
            if (c is '\'' or '"' or '`') // literal ou identificador entre aspas
            {
                i++;
                while (i < tam)
                {
                    if (s[i] == c)
                    {
                        // A doubled quote character inside quotes is an escaped quote and does not
                        // close it.
                        if (i + 1 < tam && s[i + 1] == c) { i += 2; continue; }
                        break;
                    }
                    i++;
                }
                // Steps past the closing quote; with an unclosed quote the rest of the text is
                // treated as inside it.
                i++;
                // Anything quoted after a ';' is a second statement.
                if (acabouPrimeira) return MsgInstrucaoExtra;
            }
            else if (c == '-' && i + 1 < tam && s[i + 1] == '-')
            {
                var fim = s.IndexOf('\n', i);
                i = fim < 0 ? tam : fim + 1;
            }
            else if (c == '/' && i + 1 < tam && s[i + 1] == '*')
            {
                var fim = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = fim < 0 ? tam : fim + 2;
            }
            else if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (c == ';')
            {
                // Trailing ';', spaces and comments after the first statement are still accepted.
                acabouPrimeira = true;
                i++;
            }
            else
            {
                if (acabouPrimeira) return MsgInstrucaoExtra;
                if (char.IsLetter(c) || c == '_')
                {
                    var ini = i;
                    while (i < tam && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '$')) i++;
                    // Whole identifiers are matched, so a column named deleted_at does not trip
                    // DELETE, but quoted text is never checked.
                    if (PalavrasQueAlteram.Contains(s.Substring(ini, i - ini))) return MsgAltera;
                }
                else
                {
                    i++;
                }
            }
        }
        return null;
    }

    /// <summary>Primeira palavra útil tem que ser SELECT ou WITH. Comentário no topo não conta, digitação no meio do nome sim.</summary>
    private static bool ComecaComSelectOuWith(string script)
    {
        var tam = script.Length;
        var i = 0;
        while (true)
        {
            while (i < tam && char.IsWhiteSpace(script[i])) i++;
            if (i >= tam) return false;

            if (script[i] == '-' && i + 1 < tam && script[i + 1] == '-')
            {
                var fim = script.IndexOf('\n', i);
                // A script that is only comments has no query and fails.
                if (fim < 0) return false; // só comentário, não tem consulta nenhuma
                i = fim + 1;
            }
            else if (script[i] == '/' && i + 1 < tam && script[i + 1] == '*')
            {
                var fim = script.IndexOf("*/", i + 2, StringComparison.Ordinal);
                if (fim < 0) return false;
                i = fim + 2;
            }
            else break;
        }

        var inicio = i;
        while (i < tam && char.IsLetter(script[i])) i++;
        var palavra = script[inicio..i];
        return palavra.Equals("SELECT", StringComparison.OrdinalIgnoreCase)
            || palavra.Equals("WITH", StringComparison.OrdinalIgnoreCase);
    }
}
