using Networmonitor.Models;

namespace Networmonitor.Services;

/// <summary>
/// Resultado de gravar um host. Ruim ou por ser regra do app (alguém tocou no SQLite por fora)
/// ou por a tela ter deixado passar um dado que o validador não aceita. Em ambos os casos quem
/// chamou só precisa saber SE deu certo e a MENSAGEM a mostrar — não quer depender do tipo da
/// exceção, que muda conforme o banco embutido.
/// </summary>
public sealed record HostSaveResult(MonitoredHost? Host, string? Error)
{
    /// <summary>True quando o host foi gravado.</summary>
    public bool Success => Host is not null;
}
