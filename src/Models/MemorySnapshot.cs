using System.Globalization;

namespace Networmonitor.Models;

/// <summary>
/// Instantâneo de memória do sistema convertido em valores de exibição (tudo pronto pro rodapé).
/// <para>A regra do percentual fica aqui, e não no ViewModel, para poder ser testada isoladamente.</para>
/// <para>A memória disponível é limitada ao total antes do cálculo (<c>AvailableBytes &lt;= TotalBytes</c>).</para>
/// </summary>
public sealed record MemorySnapshot(
    bool Disponivel,
    double TotalGb,
    double UsadaGb,
    double DisponivelGb,
    int Percentual,
    double Fracao,
    MemoryLevel Nivel)
{
    /// <summary>Limite "Atenção" em % usado.</summary>
    public const int LimiteAtencao = 80;

    /// <summary>Limite "Crítica" em % usado.</summary>
    public const int LimiteCritico = 90;

    /// <summary>1 GB = 1024³ bytes.</summary>
    private const double BytesPorGb = 1024.0 * 1024.0 * 1024.0;

    /// <summary>Cultura fixa <c>pt-BR</c>.</summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Estado indisponível (sem leitura do probe).</summary>
    public static readonly MemorySnapshot Indisponivel =
        new(false, 0.0, 0.0, 0.0, 0, 0.0, MemoryLevel.Indisponivel);

    /// <summary>Converte a leitura do probe num instantâneo de exibição; <c>null</c> ou TotalBytes=0 → Indisponivel.</summary>
    public static MemorySnapshot Calcular(MemoryReading? leitura)
    {
        // A null reading or a zero total gives Indisponivel; the zero check also keeps the later
        // division by total from dividing by zero.
        if (leitura is not { TotalBytes: > 0 } r)
            return Indisponivel;

        ulong total  = r.TotalBytes;
        // Available is clamped to total so the unsigned subtraction below cannot wrap around when
        // a reading reports more free memory than exists.
        ulong livre  = Math.Min(r.AvailableBytes, total);
        ulong usada  = total - livre;
        // Rounds half away from zero, so 79.5% becomes 80 and already counts as Atencao; for
        // example 6 GB used of 10 GB gives 60.
        int percentual = (int)Math.Round(usada * 100.0 / total, MidpointRounding.AwayFromZero);

        // Thresholds em percentual usado — não no % disponível.
        var nivel = percentual >= LimiteCritico ? MemoryLevel.Critico
                  : percentual >= LimiteAtencao ? MemoryLevel.Atencao
                  : MemoryLevel.Normal;

        // Fracao keeps the unrounded ratio (0.58 for 5.8 of 10 GB), so it can differ slightly from
        // Percentual near the thresholds.
        return new MemorySnapshot(
            Disponivel: true,
            TotalGb: total / BytesPorGb,
            UsadaGb: usada / BytesPorGb,
            DisponivelGb: livre / BytesPorGb,
            Percentual: percentual,
            Fracao: (double)usada / total,
            Nivel: nivel);
    }

    /// <summary>Valor em GB em pt-BR com 1 casa (ex.: 5,8).</summary>
    public static string FormatarGb(double gb) => gb.ToString("0.0", PtBr);

    /// <summary>Texto do rodapé: "Mem usada: 5,8 GB (58%)".</summary>
    public string UsadaTexto => Disponivel
        ? $"Mem usada: {FormatarGb(UsadaGb)} GB ({Percentual}%)"
        : "Mem usada: —";

    /// <summary>"Mem disponível: 4,2 GB".</summary>
    public string DisponivelTexto => Disponivel
        ? "Mem disponível: " + FormatarGb(DisponivelGb) + " GB"
        : "Mem disponível: —";

    /// <summary>"Total: 10,0 GB".</summary>
    public string TotalTexto => Disponivel
        ? "Total: " + FormatarGb(TotalGb) + " GB"
        : "Total: —";

    /// <summary>Texto do rodapé: "Mem usada 58%".</summary>
    public string RodapeTextoLongo => Disponivel ? $"Mem usada {Percentual}%" : "Mem usada —";

    /// <summary>Texto compacto: "Mem 58%".</summary>
    public string RodapeTextoCurto => Disponivel ? $"Mem {Percentual}%" : "Mem —";

    /// <summary>Tooltip: "Mem usada Y% – disponível Z GB".</summary>
    public string RodapeDica => Disponivel
        ? $"Mem usada {Percentual}% – disponível {FormatarGb(DisponivelGb)} GB"
        : "Memória indisponível";
}
