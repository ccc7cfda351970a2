/*
 * Exercises the database check service against live Firebird, MySQL and PostgreSQL servers whose
 * sample table holds 1, 2 and 3, together with the background monitor service and the edit form
 * built on that check. Through IAsyncLifetime, each test gets a fresh temporary local database, so
 * repositories and settings start empty. The shared check service reads the previous status and
 * failure count from the monitor record it is given. Because of that, the tolerance cases set
 * those fields with "with" instead of calling it repeatedly. Results are compared as tuples, so a
 * single assertion covers status, value, message and failure flag at once.
 */
using Networmonitor.Models;
using Networmonitor.Services;
using Networmonitor.ViewModels;

namespace Networmonitor.Tests;

/// <summary>Contra os servidores reais que o .ci/run sobe em 127.0.0.1, com a tabela amostra (1, 2, 3).</summary>
public sealed class DbCheckServiceTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own temporary
    /// database and nothing carries over between them.
    /// </summary>
    private readonly BancoTemporario _banco = new();
    /// <summary>
    /// This password handler lets the tests put a literal password in PasswordProtected; the
    /// wrong-password cases break the login just by setting it to "errada".
    /// </summary>
    private readonly DbCheckService _check = new(new DbConnectionFactory(), new SenhaEmTextoPuro());

    /// <summary>
    /// Creates the temporary database and its schema before each test. DisposeAsync removes it
    /// after the test.
    /// </summary>
    public Task InitializeAsync() => _banco.InitializeAsync();
    public Task DisposeAsync() => _banco.DisposeAsync();

    [Fact]
    public async Task DbMonitorService_verifica_o_monitor_gravado_e_guarda_o_resultado()
    {
        // The repository and settings share the temporary database with the service under test.
        var repo = new DbMonitorRepository(_banco.Db);
        var settings = new SettingsService(_banco.Db);
        // The monitor is saved in Count mode so that the background check produces a numeric value
        // that can be asserted.
        var salvo = await repo.AddAsync(Servidores.Monitor(DbProvider.PostgreSql) with
        {
            Mode = DbMonitorMode.Count,
            Script = "SELECT COUNT(*) FROM amostra",
        });
        // Config carries the stored record, including the id assigned on insert.
        var id = salvo.Config!.Id;

        // The service is disposed at the end of the test, before DisposeAsync drops the temporary
        // database it reads from.
        await using var servico = new DbMonitorService(repo, _check, settings);
        // TrySetResult is used instead of SetResult so that a second DbChecked event, raised
        // before the test ends, does not throw.
        var aviso = new TaskCompletionSource<DbCheckedEventArgs>();
        servico.DbChecked += (_, e) => aviso.TrySetResult(e);
        servico.Start();
        // The wait is bounded to 20 seconds, so a service that never raises the event fails the
        // test instead of hanging it.
        var e = await aviso.Task.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Equal(id, e.MonitorId);
        // A newly saved monitor starts as Desconhecido, and the event reports that as its previous
        // status.
        Assert.Equal(HostStatus.Desconhecido, e.PreviousStatus);
        // COUNT(*) over the three sample rows gives 3.
        Assert.Equal(3, e.Result.Value);
        var gravado = (await repo.GetAsync(id))!;
        Assert.Equal(HostStatus.Online, gravado.LastStatus);
        Assert.Equal(3, gravado.LastValue);
        Assert.Equal("Valor 3", gravado.LastMessage);
        // One check should leave exactly one log row, carrying the same status and value.
        var log = Assert.Single(await repo.GetRecentLogsAsync(id));
        Assert.Equal((HostStatus.Online, 3L), (log.Status, log.Value!.Value));
    }

    [Fact]
    public async Task Formulario_testa_e_grava_o_monitor()
    {
        var repo = new DbMonitorRepository(_banco.Db);
        var vm = new DbMonitorEditViewModel(repo, _check, new SenhaEmTextoPuro());
        // Passing null prepares the form for a new monitor instead of loading an existing one.
        await vm.LoadAsync(null);
        var m = Servidores.Monitor(DbProvider.MySql);
        vm.Name = "Vendas";
        vm.Provider = DbProvider.MySql;
        vm.Host = m.Host;
        vm.Database = m.Database;
        vm.UserName = m.UserName;
        vm.Password = m.PasswordProtected;
        // Choosing MySql is expected to fill PortText with 3306, even though no port was set.
        Assert.Equal("3306", vm.PortText);

        // The test uses only the connection fields. The expected text is the connection message,
        // followed by a dash separator and further detail.
        await vm.TestCommand.ExecuteAsync(null);
        Assert.Equal(HostStatus.Online, vm.TestStatus);
        Assert.StartsWith("Conexão estabelecida. — ", vm.TestResult);

        vm.Mode = DbMonitorMode.Count;
        vm.Script = "SELECT COUNT(*) FROM amostra";
        // A non-numeric interval must stop the save with a field error, and nothing may reach the
        // repository.
        vm.IntervalText = "abc";
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Intervalo: informe um número inteiro.", vm.ErrorMessage);
        Assert.Empty(await repo.GetAllAsync());

        var fechou = false;
        // CloseRequested reports whether the form saved, and the handler records that flag.
        vm.CloseRequested += (_, salvou) => fechou = salvou;
        vm.IntervalText = "60";
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.True(fechou);
        var gravado = (await repo.GetAsync(vm.SavedId!.Value))!;
        // The stored port 3306 comes from the PortText that the provider choice filled in.
        Assert.Equal(("Vendas", DbProvider.MySql, 3306, DbMonitorMode.Count), (gravado.Name, gravado.Provider, gravado.Port, gravado.Mode));
    }

    /// <summary>
    /// These are the engines fed to the theories below; each one runs once per engine.
    /// </summary>
    public static TheoryData<DbProvider> Motores => [DbProvider.Firebird, DbProvider.MySql, DbProvider.PostgreSql];

    [Theory]
    [MemberData(nameof(Motores))]
    public async Task Cada_modo_em_cada_motor(DbProvider motor)
    {
        var m = Servidores.Monitor(motor);

        // The second argument is the number of consecutive failures allowed; the tolerance test
        // shows this with 3 and the "(1/3)" suffix. Passing default means no cancellation.
        var conexao = await _check.CheckAsync(m, 2, default);
        // Connection mode yields no value, zero failures and Failed false, while still measuring
        // latency.
        Assert.Equal((HostStatus.Online, null, 0, false), (conexao.Status, conexao.Value, conexao.ConsecutiveFailures, conexao.Failed));
        Assert.NotNull(conexao.LatencyMs);

        // SUM over 1, 2 and 3 is 6, so Count mode reports 6 with the message "Valor 6".
        var contagem = await _check.CheckAsync(m with { Mode = DbMonitorMode.Count, Script = "SELECT SUM(n) FROM amostra" }, 2, default);
        Assert.Equal((HostStatus.Online, 6L, "Valor 6"), (contagem.Status, contagem.Value, contagem.Message));

        // Execute mode runs a statement that changes no data and reports no value.
        var script = await _check.CheckAsync(m with { Mode = DbMonitorMode.Execute, Script = "UPDATE amostra SET n = n" }, 2, default);
        Assert.Equal((HostStatus.Online, null), (script.Status, script.Value));
    }

    [Theory]
    [MemberData(nameof(Motores))]
    public async Task Senha_errada_e_porta_fechada_tem_mensagem_propria(DbProvider motor)
    {
        var m = Servidores.Monitor(motor);

        // With a tolerance of 1, a single bad login already gives SemAcesso, with no "(n/m)"
        // suffix on the message.
        var senha = await _check.CheckAsync(m with { PasswordProtected = "errada" }, 1, default);
        Assert.Equal((HostStatus.SemAcesso, "Usuário ou senha inválidos.", true), (senha.Status, senha.Message, senha.Failed));

        // The port comes from Servidores.PortaLivre and is expected to refuse connections. That
        // failure has its own message prefix, separate from the login error.
        var porta = await _check.CheckAsync(m with { Port = Servidores.PortaLivre() }, 1, default);
        Assert.StartsWith("Não foi possível conectar", porta.Message);
        Assert.Equal(HostStatus.SemAcesso, porta.Status);
    }

    /// <summary>
    /// Each row lists the direction, warning limit, critical limit, expected status and expected
    /// message; the value is always 6. For Above 3/10, 6 passes the warning. For Above 7/9, 6 is
    /// under both, so the status is Online. For Above null/6, reaching the limit exactly counts.
    /// For Below 6/2, 6 ≤ 6 gives a warning. For Below 9/6, the critical limit wins over the
    /// warning.
    /// </summary>
    [Theory]
    [InlineData(ThresholdDirection.Above, 3L, 10L, HostStatus.Atencao, "Valor 6: limite de aviso (3) atingido")]
    [InlineData(ThresholdDirection.Above, 7L, 9L, HostStatus.Online, "Valor 6")]
    [InlineData(ThresholdDirection.Above, null, 6L, HostStatus.SemAcesso, "Valor 6: limite crítico (6) atingido")]
    [InlineData(ThresholdDirection.Below, 6L, 2L, HostStatus.Atencao, "Valor 6: limite de aviso (6) atingido")]
    [InlineData(ThresholdDirection.Below, 9L, 6L, HostStatus.SemAcesso, "Valor 6: limite crítico (6) atingido")]
    public async Task Limites_acima_e_abaixo(ThresholdDirection direcao, long? aviso, long? critico, HostStatus status, string mensagem)
    {
        var m = Servidores.Monitor(DbProvider.PostgreSql) with
        {
            Mode = DbMonitorMode.Count, Script = "SELECT SUM(n) FROM amostra",
            Direction = direcao, WarnThreshold = aviso, CritThreshold = critico,
        };

        var r = await _check.CheckAsync(m, 1, default);

        // Crossing a limit changes the status but is not a failure, so Failed stays false.
        Assert.Equal((status, 6L, mensagem, false), (r.Status, r.Value, r.Message, r.Failed));
    }

    [Fact]
    public async Task Resultado_que_nao_e_inteiro_e_falha()
    {
        // In Count mode, a decimal result must be rejected rather than truncated.
        var m = Servidores.Monitor(DbProvider.PostgreSql) with { Mode = DbMonitorMode.Count, Script = "SELECT 2.5" };

        var r = await _check.CheckAsync(m, 1, default);

        // With a tolerance of 1, this rejection counts as a failure straight away and carries no
        // value.
        Assert.Equal((HostStatus.SemAcesso, null, true), (r.Status, r.Value, r.Failed));
        Assert.Equal("O script não devolveu um número inteiro.", r.Message);
    }

    [Fact]
    public async Task Tempo_limite_e_cancelamento_do_chamador()
    {
        // SLEEP(5) outlasts the monitor's own one-second limit.
        var lento = Servidores.Monitor(DbProvider.MySql) with { Mode = DbMonitorMode.Execute, Script = "SELECT SLEEP(5)", TimeoutSeconds = 1 };

        // When the monitor's own timeout expires, the check returns a result instead of throwing.
        var r = await _check.CheckAsync(lento, 1, default);
        Assert.Equal(HostStatus.SemAcesso, r.Status);
        Assert.StartsWith("Tempo limite", r.Message);

        // The caller's token fires after 300 ms, while the monitor's limit is 10 s. This
        // cancellation surfaces as an exception, not a result. ThrowsAnyAsync also accepts derived
        // types such as TaskCanceledException.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => _check.CheckAsync(lento with { TimeoutSeconds = 10 }, 1, cts.Token));
    }

    [Fact]
    public async Task Tolerancia_conta_falhas_seguidas_e_zera_no_sucesso()
    {
        // The monitor starts from Online; "ruim" is the same monitor with a wrong password.
        var m = Servidores.Monitor(DbProvider.PostgreSql) with { LastStatus = HostStatus.Online };
        var ruim = m with { PasswordProtected = "errada" };

        // With a tolerance of 3, a first failure from Online keeps the status Online, counts 1,
        // and adds "(1/3)" to the message.
        var primeira = await _check.CheckAsync(ruim, 3, default);
        Assert.Equal((HostStatus.Online, 1, "Usuário ou senha inválidos. (1/3)"), (primeira.Status, primeira.ConsecutiveFailures, primeira.Message));

        // The same second failure starting from Desconhecido gives Atencao, so the previous status
        // shapes the result.
        var deDesconhecido = await _check.CheckAsync(ruim with { LastStatus = HostStatus.Desconhecido, ConsecutiveFailures = 1 }, 3, default);
        Assert.Equal((HostStatus.Atencao, 2), (deDesconhecido.Status, deDesconhecido.ConsecutiveFailures));

        // The third failure reaches the tolerance: the status becomes SemAcesso and the message
        // loses its suffix.
        var terceira = await _check.CheckAsync(ruim with { ConsecutiveFailures = 2 }, 3, default);
        Assert.Equal((HostStatus.SemAcesso, 3, "Usuário ou senha inválidos."), (terceira.Status, terceira.ConsecutiveFailures, terceira.Message));

        // One success resets the count from 3 to 0 and returns Online at once.
        var volta = await _check.CheckAsync(m with { LastStatus = HostStatus.SemAcesso, ConsecutiveFailures = 3 }, 3, default);
        Assert.Equal((HostStatus.Online, 0), (volta.Status, volta.ConsecutiveFailures));
    }
}
