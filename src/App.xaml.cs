/*
 * Runs the app as a single instance: a second launch signals the primary one and shuts down before
 * opening the database. The primary initializes the database and loads settings first, because
 * both are registered in the container as ready-made instances. It then connects the
 * second-instance signal to showing the main window, settings changes to StartupService.Apply, and
 * host and database check events to tray notifications. Next it initializes the main view model,
 * starts the database monitor and shows the window unless the minimized argument was passed. On
 * exit it disposes the tray and the view model, then waits for both monitor loops to stop.
 */
using System.Media;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Networmonitor.Models;
using Networmonitor.Services;
using Networmonitor.ViewModels;
using Networmonitor.Views;

namespace Networmonitor;

/// <summary>
/// A partida: uma instância só, o banco e as preferências carregados, as peças criadas e ligadas,
/// e a janela principal (ou só o ícone da bandeja, com <c>--minimizado</c>).
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Kept for the whole run so the single-instance hold lasts until OnExit disposes it.
    /// </summary>
    private SingleInstance? _instancia;
    private ServiceProvider? _servicos;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        _instancia = new SingleInstance();
        // A secondary instance never reaches the database, settings or container code below.
        if (!_instancia.IsPrimary)
        {
            SingleInstance.SinalizarPrimeira();
            Shutdown();
            return;
        }

        var db = new Database();
        await db.InicializarAsync();
        var settings = new SettingsService(db);
        await settings.LoadAsync();

        var servicos = new ServiceCollection();
        servicos.AddSingleton(db);
        servicos.AddSingleton(settings);
        servicos.AddSingleton<HostRepository>();
        servicos.AddSingleton<CheckLogRepository>();
        servicos.AddSingleton<DbMonitorRepository>();
        servicos.AddSingleton<IPingProbe, SystemPingProbe>();
        servicos.AddSingleton<ITcpProbe, SocketTcpProbe>();
        servicos.AddSingleton<CheckService>();
        servicos.AddSingleton<MonitorService>();
        servicos.AddSingleton<IDbConnectionFactory, DbConnectionFactory>();
        servicos.AddSingleton<ISecretProtector, DpapiSecretProtector>();
        servicos.AddSingleton<DbCheckService>();
        servicos.AddSingleton<DbMonitorService>();
        servicos.AddSingleton<IMemoryProbe, WindowsMemoryProbe>();
        servicos.AddSingleton<MemoryMonitorViewModel>();
        servicos.AddSingleton<DbMonitorsViewModel>();
        servicos.AddSingleton<MainViewModel>();
        servicos.AddSingleton<IDialogService, DialogService>();
        servicos.AddSingleton<IDbMonitorDialogHost, DbMonitorDialogHost>();
        servicos.AddSingleton<AppLifetime>();
        servicos.AddSingleton<TrayService>();
        servicos.AddSingleton(_ => new StartupService());
        servicos.AddSingleton<MainWindow>();
        // Transient registrations give a fresh settings view model and window, and a fresh edit
        // view model, each time one is resolved, so dialogs opened one after another share no
        // state.
        servicos.AddTransient<SettingsViewModel>();
        servicos.AddTransient<SettingsWindow>();
        servicos.AddTransient<DbMonitorEditViewModel>();
        _servicos = servicos.BuildServiceProvider();

        var vida = _servicos.GetRequiredService<AppLifetime>();
        // Listening starts only after the container is built, because the callback needs
        // AppLifetime from it.
        _instancia.Escutar(vida.ShowMainWindow);

        var bandeja = _servicos.GetRequiredService<TrayService>();
        var inicio = _servicos.GetRequiredService<StartupService>();
        // Every saved settings change reapplies StartWithWindows, even when that value did not
        // change.
        settings.Changed += (_, cfg) => inicio.Apply(cfg.StartWithWindows);
        // The previous status travels in the event args, which lets Avisar detect transitions
        // without storing state of its own.
        _servicos.GetRequiredService<MonitorService>().HostChecked +=
            (_, h) => Avisar(settings, bandeja, h.Address, h.PreviousStatus, h.Result.Status, h.Result.Reason);
        _servicos.GetRequiredService<DbMonitorService>().DbChecked +=
            (_, d) => Avisar(settings, bandeja, d.Name, d.PreviousStatus, d.Result.Status, d.Result.Message);

        await _servicos.GetRequiredService<MainViewModel>().InitializeAsync();
        _servicos.GetRequiredService<DbMonitorService>().Start();
        bandeja.Initialize();

        MainWindow = _servicos.GetRequiredService<MainWindow>();
        // Without the minimized argument the window is shown; otherwise only the tray icon
        // initialized above is visible.
        if (!e.Args.Contains(StartupService.ArgumentoMinimizado))
            MainWindow.Show();
    }

    /// <summary>Avisa quando um alvo fica sem acesso ou volta dele ao Online.</summary>
    private static void Avisar(SettingsService settings, TrayService bandeja, string alvo,
        HostStatus antes, HostStatus agora, string motivo)
    {
        // Example: Online or Atencao to SemAcesso counts as a fall; SemAcesso to Online counts as
        // a return; SemAcesso to Atencao, or SemAcesso repeated, is neither and produces no
        // notice.
        var caiu = agora == HostStatus.SemAcesso && antes != HostStatus.SemAcesso;
        var voltou = agora == HostStatus.Online && antes == HostStatus.SemAcesso;
        // Sound plays only together with a notification, so turning NotifyOnChange off also
        // silences it.
        if (!(caiu || voltou) || !settings.Current.NotifyOnChange) return;

        bandeja.Notificar(caiu ? $"{alvo} sem acesso" : $"{alvo} voltou", motivo, erro: caiu);
        if (settings.Current.PlaySound) SystemSounds.Exclamation.Play();
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        // O Windows está encerrando a sessão: a janela principal fecha de verdade.
        _servicos?.GetRequiredService<AppLifetime>().MarkExiting();
        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_servicos is { } s)
        {
            // The tray and view model are disposed before the monitor loops are awaited.
            s.GetRequiredService<TrayService>().Dispose();
            s.GetRequiredService<MainViewModel>().Dispose();
            // Fora da thread da UI, para os laços terminarem sem esperar por ela.
            Task.Run(async () =>
            {
                // The host monitor is stopped before the database monitor, one after the other.
                await s.GetRequiredService<MonitorService>().DisposeAsync();
                await s.GetRequiredService<DbMonitorService>().DisposeAsync();
            }).Wait();
        }
        // The single-instance hold is released only after both loops have stopped.
        _instancia?.Dispose();
        base.OnExit(e);
    }
}
