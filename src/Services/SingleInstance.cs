using System.Threading;

namespace Networmonitor.Services;

/// <summary>Impede que corram dois monitores na mesma sessão.</summary>
public sealed class SingleInstance : IDisposable
{
    // «Local\» — a instância mora só na sessão do utilizador; outro
    // RDP/XenApp tem de poder abrir a dele sem o de cá a travar.
    private const string NomeMutex = @"Local\Networmonitor.SingleInstance";
    private const string NomeEvento = @"Local\Networmonitor.Show";

    private readonly Mutex _mutex;
    private EventWaitHandle? _evento;
    private Thread? _escuta;
    private volatile bool _encerrando;

    public SingleInstance()
    {
        // Owning the mutex on creation makes the first process primary; the created flag tells the
        // rest to hand over and exit.
        _mutex = new Mutex(true, NomeMutex, out var criado);
        IsPrimary = criado;
    }

    /// <summary><c>false</c> quando já há uma instância — esta sai logo, sem tocar na BB.</summary>
    public bool IsPrimary { get; }

    /// <summary>Mostra a janela da instância <b>primeira</b>, se houver.</summary>
    public static void SinalizarPrimeira()
    {
        try
        {
            // If the primary has not called Escutar yet, the event does not exist and the request
            // is silently dropped.
            using var evento = EventWaitHandle.OpenExisting(NomeEvento);
            evento.Set();
        }
        catch (WaitHandleCannotBeOpenedException) { }
    }

    /// <param name="aoReceberPedido">Corre numa thread de segundo plano.</param>
    public void Escutar(Action aoReceberPedido)
    {
        // AutoReset so each Set wakes the listener once and one request gives exactly one
        // callback.
        _evento = new EventWaitHandle(false, EventResetMode.AutoReset, NomeEvento);
        _escuta = new Thread(() =>
        {
            while (!_encerrando)
            {
                _evento.WaitOne();
                // Dispose sets the event to unblock WaitOne; this check stops that wake-up from
                // being taken as a show request.
                if (_encerrando)
                {
                    break;
                }
                aoReceberPedido();
            }
        })
        { IsBackground = true, Name = "Networmonitor.SingleInstance" };
        _escuta.Start();
    }

    public void Dispose()
    {
        _encerrando = true;
        _evento?.Set();
        // Bounded wait; the thread is background, so a stuck callback cannot keep the process
        // alive.
        _escuta?.Join(millisecondsTimeout: 500);
        _evento?.Dispose();
        if (IsPrimary)
        {
            // ReleaseMutex throws if called from a thread other than the owner; that case is
            // ignored so Dispose always finishes.
            try { _mutex.ReleaseMutex(); }
            catch (ApplicationException) { }
        }
        _mutex.Dispose();
    }
}
