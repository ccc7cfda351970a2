/*
 * Tests settings storage and the settings form. The cases cover a round trip through the Settings
 * key/value table, falling back to defaults for stored values that are unreadable or too small,
 * refusing invalid saves before anything is written, and the form's parsing and error list.
 */
using Networmonitor.Models;
using Networmonitor.Services;
using Networmonitor.ViewModels;

namespace Networmonitor.Tests;

public sealed class SettingsTests : IAsyncLifetime
{
    private readonly BancoTemporario _banco = new();

    public Task InitializeAsync() => _banco.InitializeAsync();
    public Task DisposeAsync() => _banco.DisposeAsync();

    [Fact]
    public async Task Gravar_e_ler_de_novo()
    {
        var servico = new SettingsService(_banco.Db);
        AppSettings? avisado = null;
        servico.Changed += (_, s) => avisado = s;
        var novo = new AppSettings { IntervalSeconds = 5, TimeoutMs = 100, FailuresToRed = 1, AlwaysOnTop = true, KeepHistory = false, CompactMode = true };

        // SaveAsync raises Changed with the saved value. Reading through a second instance shows
        // the value came from the database rather than from memory.
        await servico.SaveAsync(novo);
        var lido = await new SettingsService(_banco.Db).LoadAsync();

        Assert.Equal(novo, lido);
        Assert.Equal(novo, avisado);
    }

    [Fact]
    public async Task Valores_gravados_abaixo_do_piso_ou_ilegiveis_voltam_ao_padrao()
    {
        await using (var conn = await _banco.Db.OpenAsync())
        await using (var cmd = conn.CreateCommand())
        {
            // These are raw rows written straight to the table. IntervalSeconds 2, the unreadable
            // TimeoutMs and SlowThresholdMs 0 should fall back to their defaults. FailuresToRed 4
            // and MinimizeToTray '0' are valid and should be kept.
            cmd.CommandText = "INSERT INTO Settings (Key, Value) VALUES ('IntervalSeconds', '2'), ('TimeoutMs', 'x'), ('SlowThresholdMs', '0'), ('FailuresToRed', '4'), ('MinimizeToTray', '0');";
            await cmd.ExecuteNonQueryAsync();
        }

        var lido = await new SettingsService(_banco.Db).LoadAsync();

        // Record equality checks every property, so all values except the two kept ones must equal
        // the defaults.
        Assert.Equal(new AppSettings { FailuresToRed = 4, MinimizeToTray = false }, lido);
    }

    [Fact]
    public async Task Gravar_valores_invalidos_e_recusado_sem_tocar_no_banco()
    {
        var servico = new SettingsService(_banco.Db);
        var avisos = 0;
        servico.Changed += (_, _) => avisos++;

        // Both floor messages arrive in one exception. StartsWith is used because
        // ArgumentException can append the parameter name to the message.
        var erro = await Assert.ThrowsAsync<ArgumentException>(() => servico.SaveAsync(new AppSettings { IntervalSeconds = 4, TimeoutMs = 99 }));

        Assert.StartsWith("O intervalo deve ser de pelo menos 5 segundos. O tempo limite deve ser de pelo menos 100 ms.", erro.Message);
        Assert.Equal(0, avisos);
        // Nothing was written and no Changed event fired, so loading still gives the defaults.
        Assert.Equal(new AppSettings(), await servico.LoadAsync());
    }

    [Fact]
    public async Task Tela_de_configuracoes_monta_e_grava()
    {
        var servico = new SettingsService(_banco.Db);
        // The form starts from the saved settings, so CompactMode must survive a save that sets
        // only other fields.
        await servico.SaveAsync(new AppSettings { CompactMode = true });
        // The spaces around " 45 " are accepted when parsing.
        var vm = new SettingsViewModel(servico) { IntervalText = " 45 ", FailuresText = "3", PlaySound = false };
        var fechou = false;
        vm.CloseRequested += (_, ok) => fechou = ok;

        await vm.SaveCommand.ExecuteAsync(null);

        Assert.True(fechou);
        Assert.Equal(new AppSettings { IntervalSeconds = 45, FailuresToRed = 3, PlaySound = false, CompactMode = true }, servico.Current);
    }

    [Fact]
    public void Tela_mostra_todos_os_erros()
    {
        var vm = new SettingsViewModel(new SettingsService(_banco.Db)) { IntervalText = "abc", TimeoutText = "-1" };
        // Parse errors are collected for every field, not just the first one.
        Assert.Equal(["Intervalo entre verificações: informe um número inteiro.", "Tempo limite: informe um número inteiro."], vm.Montar().Errors);

        vm.IntervalText = "4";
        vm.TimeoutText = "2000";
        vm.FailuresText = "0";
        // Once the numbers parse, the range errors are listed instead and no settings are built; a
        // timeout of 2000 passes.
        var (settings, erros) = vm.Montar();
        Assert.Null(settings);
        Assert.Equal(["O intervalo deve ser de pelo menos 5 segundos.", "As falhas seguidas devem ser pelo menos 1."], erros);
    }
}
