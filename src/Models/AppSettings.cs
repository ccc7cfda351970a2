using System.Collections.Generic;

namespace Networmonitor.Models;

/// <summary>Preferências do usuário.</summary>
public sealed record AppSettings
{
    /// <summary>
    /// These minimums are inclusive: Validate rejects only values below them, so an interval of
    /// exactly 5 seconds passes and 4 fails. Every default value in this record already meets its
    /// minimum.
    /// </summary>
    public const int MinIntervalSeconds = 5;
    public const int MinTimeoutMs = 100;
    public const int MinSlowThresholdMs = 1;
    /// <summary>
    /// The messages in Validate read these constants, so changing a minimum also updates the text
    /// shown to the user.
    /// </summary>
    public const int MinFailuresToRed = 1;

    /// <summary>De quanto em quanto tempo cada host e porta são checados. Bom valor: 30.</summary>
    public int IntervalSeconds { get; init; } = 30;

    /// <summary>Tempo máximo de espera por resposta, em ms. Bom valor: 2000.</summary>
    public int TimeoutMs { get; init; } = 2000;

    /// <summary>Acima desse tempo o estado passa a ser Lento (amarelo). Bom valor: 200.</summary>
    public int SlowThresholdMs { get; init; } = 200;

    /// <summary>Quantas falhas seguidas são necessárias para o estado ficar Vermelho. Bom valor: 2.</summary>
    public int FailuresToRed { get; init; } = 2;

    /// <summary>Mantém a janela do monitor sempre por cima das outras. Bom valor: desligado (false).</summary>
    public bool AlwaysOnTop { get; init; }

    /// <summary>Joga no Tray/Bandeja e não na taskbar ao minimizar. Bom valor: ligado (true).</summary>
    public bool MinimizeToTray { get; init; } = true;

    /// <summary>Inicia automaticamente ao fazer login no Windows. Bom valor: desligado (false).</summary>
    public bool StartWithWindows { get; init; }

    /// <summary>Mostrar notificação do Windows quando um host fica indisponível ou volta a estar online. Bom valor: ligado (true).</summary>
    public bool NotifyOnChange { get; init; } = true;

    /// <summary>Salva o resultado de cada check no histórico. Bom valor: ligado (true).</summary>
    public bool KeepHistory { get; init; } = true;

    /// <summary>Se ligado, toca um som de alerta; se desligado, fica mudo. Bom valor: ligado (true).</summary>
    public bool PlaySound { get; init; } = true;

    /// <summary>Usa um layout de texto menor e mais compacto para a lista de hosts. Bom valor: desligado (false).</summary>
    public bool CompactMode { get; init; }

    /// <summary>Os limites que o detector usa para decidir o status de cada check.</summary>
    public CheckSettings ToCheckSettings() => new(TimeoutMs, SlowThresholdMs, FailuresToRed);

    /// <summary>Lista os problemas encontrados; vazio quando os valores são aceitos.</summary>
    public IReadOnlyList<string> Validate()
    {
        // Every rule is checked, not just the first one that fails, so the user sees all problems
        // at once. For example, an interval of 2 and a timeout of 50 produce two messages.
        var problemas = new List<string>();
        if (IntervalSeconds < MinIntervalSeconds) problemas.Add($"O intervalo deve ser de pelo menos {MinIntervalSeconds} segundos.");
        if (TimeoutMs < MinTimeoutMs) problemas.Add($"O tempo limite deve ser de pelo menos {MinTimeoutMs} ms.");
        if (SlowThresholdMs < MinSlowThresholdMs) problemas.Add($"O limite de lentidão deve ser de pelo menos {MinSlowThresholdMs} ms.");
        if (FailuresToRed < MinFailuresToRed) problemas.Add($"As falhas seguidas devem ser pelo menos {MinFailuresToRed}.");
        // An empty list is the only sign that the settings are valid. Callers should check its
        // count, not null.
        return problemas;
    }
}
