using Networmonitor.Models;

namespace Networmonitor.Services;

/// <summary>
/// Leitor de memória do sistema (rodapé).
/// </summary>
public interface IMemoryProbe
{
    /// <summary>Leitura atual (ou <c>null</c> quando indisponível).</summary>
    MemoryReading? Read();
}
