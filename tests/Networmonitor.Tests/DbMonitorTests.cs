/*
 * Checks the database monitor repository and validator against a temporary database. The cases
 * cover unique names, keeping the password on edit, refusing invalid configurations, and the
 * script and threshold rules. AddAsync and UpdateAsync return a result holding either Config or
 * Error, and each test reads whichever one applies.
 */
using Networmonitor.Models;
using Networmonitor.Services;

namespace Networmonitor.Tests;

public sealed class DbMonitorTests : IAsyncLifetime
{
    private readonly BancoTemporario _banco = new();
    /// <summary>
    /// The repository is created in InitializeAsync, once the database exists. The null! marks that
    /// deferred assignment.
    /// </summary>
    private DbMonitorRepository _repo = null!;

    public async Task InitializeAsync()
    {
        await _banco.InitializeAsync();
        _repo = new DbMonitorRepository(_banco.Db);
    }

    public Task DisposeAsync() => _banco.DisposeAsync();

    /// <summary>
    /// A minimal configuration that passes validation; the tests change single fields on it with
    /// "with".
    /// </summary>
    private static DbMonitorConfig Valido(string nome = "Vendas") => new()
    {
        Name = nome, Host = "servidor", Port = 5432, Database = "vendas", UserName = "leitor", PasswordProtected = "cifrada",
    };

    [Fact]
    public async Task Nome_repetido_e_recusado_sem_diferenciar_maiusculas()
    {
        await _repo.AddAsync(Valido());
        var outro = (await _repo.AddAsync(Valido("Estoque"))).Config!;

        // Names are compared trimmed and without regard to case, so " VENDAS " clashes with
        // "Vendas", both on add and on edit.
        Assert.Equal("Já existe um monitor com este nome.", (await _repo.AddAsync(Valido(" VENDAS "))).Error);
        Assert.Equal("Já existe um monitor com este nome.", (await _repo.UpdateAsync(outro with { Name = "vendas" })).Error);
        // Renaming a record to a different casing of its own name is allowed, and the new casing
        // is stored.
        Assert.Equal("ESTOQUE", (await _repo.UpdateAsync(outro with { Name = "ESTOQUE" })).Config!.Name);
    }

    [Fact]
    public async Task Senha_em_branco_na_edicao_mantem_a_gravada_e_reinicia_o_estado()
    {
        var salvo = (await _repo.AddAsync(Valido())).Config!;
        Assert.Equal((HostStatus.Desconhecido, DbMonitorMode.Connection), (salvo.LastStatus, salvo.Mode));
        // The monitor is marked Online first, so that the reset caused by the edit is visible.
        await _repo.SaveCheckAsync(salvo.Id, new DbCheckResult(HostStatus.Online, 5, null, "ok", 0, false), DateTime.Now);

        // An empty password keeps the stored "cifrada", while the edit to Database sends
        // LastStatus back to Desconhecido.
        var editado = (await _repo.UpdateAsync(salvo with { PasswordProtected = "", Database = "outra" })).Config!;
        Assert.Equal(("cifrada", "outra", HostStatus.Desconhecido), (editado.PasswordProtected, editado.Database, editado.LastStatus));

        // A non-empty password replaces the stored one.
        var trocada = (await _repo.UpdateAsync(editado with { PasswordProtected = "nova" })).Config!;
        Assert.Equal("nova", trocada.PasswordProtected);
    }

    [Fact]
    public async Task Configuracao_invalida_nao_e_gravada()
    {
        // This has three faults at once: a blank name, port 0, and a 60-second timeout that the
        // validator does not find smaller than the interval.
        var r = await _repo.AddAsync(Valido() with { Name = " ", Port = 0, TimeoutSeconds = 60 });

        Assert.Null(r.Config);
        // The messages are joined in field order, and nothing is written to the database.
        Assert.Equal("O nome é obrigatório. A porta deve estar entre 1 e 65535. O tempo limite deve ser menor que o intervalo.", r.Error);
        Assert.Empty(await _repo.GetAllAsync());
    }

    /// <summary>
    /// Connection mode ignores the script, and Execute accepts any non-blank statement. Count
    /// accepts comments, a trailing ';' and WITH, and does not flag DELETE inside a string literal
    /// or as part of deleted_at. A leading comment does not hide an UPDATE, text after ';' is
    /// refused, and a bare EXECUTE is refused even inside a SELECT.
    /// </summary>
    [Theory]
    [InlineData(DbMonitorMode.Connection, "", null)]
    [InlineData(DbMonitorMode.Execute, " ", "O script é obrigatório neste modo.")]
    [InlineData(DbMonitorMode.Execute, "DELETE FROM t", null)]
    [InlineData(DbMonitorMode.Count, "-- total\nSELECT COUNT(*) FROM t;  -- fim", null)]
    [InlineData(DbMonitorMode.Count, "WITH x AS (SELECT 1) SELECT 'DELETE', deleted_at FROM x", null)]
    [InlineData(DbMonitorMode.Count, "/* x */ UPDATE t SET a = 1", "No modo Contagem o script deve ser um SELECT (ou WITH) que devolva um único número.")]
    [InlineData(DbMonitorMode.Count, "SELECT 1; SELECT 2", "No modo Contagem use uma única instrução: não pode haver outro comando depois do ';'.")]
    [InlineData(DbMonitorMode.Count, "SELECT 1; 'x'", "No modo Contagem use uma única instrução: não pode haver outro comando depois do ';'.")]
    [InlineData(DbMonitorMode.Count, "SELECT f() FROM t WHERE EXECUTE", "No modo Contagem o script só pode consultar dados (sem INSERT, UPDATE, DELETE, CREATE etc.). Para alterar dados use o modo Script.")]
    public void Regras_do_script(DbMonitorMode modo, string script, string? erro)
    {
        Assert.Equal(erro, DbMonitorValidator.ValidarScript(modo, script));
    }

    [Theory]
    [InlineData(ThresholdDirection.Above, 100L, 50L, "No modo 'acima do limite', o aviso não pode ser maior que o crítico.")]
    [InlineData(ThresholdDirection.Below, 50L, 100L, "No modo 'abaixo do limite', o aviso não pode ser menor que o crítico.")]
    public void Ordem_dos_limites(ThresholdDirection direcao, long aviso, long critico, string erro)
    {
        // Validar returns a list of messages. A valid base with only the limits out of order
        // yields exactly that one message.
        Assert.Equal([erro], DbMonitorValidator.Validar(Valido() with { Direction = direcao, WarnThreshold = aviso, CritThreshold = critico }));
    }
}
