/*
 * Reads total and available physical memory through GlobalMemoryStatusEx, returning null when the
 * call reports failure.
 */
using System.Runtime.InteropServices;
using Networmonitor.Models;

namespace Networmonitor.Services;

/// <summary>
/// Lê a memória física do Windows (GlobalMemoryStatusEx): total e disponível.
/// </summary>
public sealed class WindowsMemoryProbe : IMemoryProbe
{
    public MemoryReading? Read()
    {
        // The API requires the length field to be set to the structure size before the call;
        // otherwise the call fails.
        var estado = new EstadoMemoria { Tamanho = (uint)Marshal.SizeOf<EstadoMemoria>() };
        return GlobalMemoryStatusEx(ref estado)
            ? new MemoryReading(estado.TotalFisica, estado.DisponivelFisica)
            : null;
    }

    /// <summary>MEMORYSTATUSEX, campo a campo na ordem do Windows.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct EstadoMemoria
    {
        /// <summary>
        /// Must remain the first field, since it holds the structure size in bytes.
        /// </summary>
        public uint Tamanho;
        public uint Carga;
        public ulong TotalFisica;
        public ulong DisponivelFisica;
        public ulong TotalPaginacao;
        public ulong DisponivelPaginacao;
        public ulong TotalVirtual;
        public ulong DisponivelVirtual;
        /// <summary>
        /// Only the two physical fields are read, but every field must stay so the layout matches
        /// MEMORYSTATUSEX.
        /// </summary>
        public ulong DisponivelVirtualEstendida;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref EstadoMemoria estado);
}
