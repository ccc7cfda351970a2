namespace Networmonitor.Models;

/// <summary>
/// O uso da memória RAM numa leitura.
/// </summary>
/// <param name="TotalBytes">Tamanho total da RAM física em bytes.</param>
/// <param name="AvailableBytes">Bytes disponíveis no instante da leitura.</param>
public readonly record struct MemoryReading(ulong TotalBytes, ulong AvailableBytes);
