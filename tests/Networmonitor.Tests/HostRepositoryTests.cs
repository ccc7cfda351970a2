/*
 * Exercises the host repository and the check log against a temporary database. The cases cover
 * adding, editing, pausing and removing addresses, duplicate detection, and history cleanup.
 * Addresses are parsed by AddressParser first, and repository calls return a result carrying Host,
 * Success or Error.
 */
using Microsoft.Data.Sqlite;
using Networmonitor.Models;
using Networmonitor.Services;

namespace Networmonitor.Tests;

public sealed class HostRepositoryTests : IAsyncLifetime
{
    private readonly BancoTemporario _banco = new();
    /// <summary>
    /// Assigned in InitializeAsync once the database exists.
    /// </summary>
    private HostRepository _repo = null!;

    public async Task InitializeAsync()
    {
        await _banco.InitializeAsync();
        _repo = new HostRepository(_banco.Db);
    }

    public Task DisposeAsync() => _banco.DisposeAsync();

    /// <summary>
    /// Assumes the text parses; invalid text would make Address null.
    /// </summary>
    private static ParsedAddress End(string texto) => AddressParser.Parse(texto).Address!;

    /// <summary>
    /// A fixed check result in which only the status varies.
    /// </summary>
    private static CheckResult Resultado(HostStatus status) => new(status, 12, "Online", 0, 4, 4, null);

    [Fact]
    public async Task Adicionar_editar_pausar_e_remover()
    {
        var a = (await _repo.AddAsync(End("servidor-a"))).Host!;
        var b = (await _repo.AddAsync(End("servidor-b:8080"))).Host!;
        // Positions follow insertion order, starting at 0. A new host is active and Desconhecido.
        Assert.Equal((0, 1), (a.Position, b.Position));
        Assert.Equal((HostStatus.Desconhecido, true), (a.LastStatus, a.IsActive));

        await _repo.SaveCheckAsync(a.Id, Resultado(HostStatus.Online), DateTime.Now);
        // Editing re-parses the address: https with no port gives port 443, and the earlier Online
        // check is cleared back to Desconhecido with no check time.
        var editado = await _repo.UpdateAddressAsync(a.Id, End("https://servidor-c"));
        Assert.Equal(("https://servidor-c", "servidor-c", 443, "https"), (editado.Host!.Address, editado.Host.Host, editado.Host.Port, editado.Host.Scheme));
        Assert.Equal(HostStatus.Desconhecido, editado.Host.LastStatus);
        Assert.Null(editado.Host.LastCheckAt);

        // Pausing sets the status to Inativo. Editing a paused host keeps it Inativo rather than
        // resetting it to Desconhecido.
        await _repo.SetActiveAsync(b.Id, false);
        var pausado = (await _repo.GetAsync(b.Id))!;
        Assert.Equal((false, HostStatus.Inativo), (pausado.IsActive, pausado.LastStatus));
        var editadoPausado = await _repo.UpdateAddressAsync(b.Id, End("servidor-b:9090"));
        Assert.Equal(HostStatus.Inativo, editadoPausado.Host!.LastStatus);

        await _repo.RemoveAsync(a.Id);
        Assert.Equal([b.Id], (await _repo.GetAllAsync()).Select(h => h.Id));
        // Editing an id that was removed returns an error instead of throwing.
        Assert.Equal("Endereço não encontrado.", (await _repo.UpdateAddressAsync(a.Id, End("servidor-d"))).Error);
    }

    /// <summary>
    /// Both inputs clash with "servidor-a:80". The first differs only in case. The second adds an
    /// http scheme on the same port and must match by its parsed key.
    /// </summary>
    [Theory]
    [InlineData("SERVIDOR-A:80")]
    [InlineData("http://servidor-a:80")]
    public async Task Duplicado_pelo_texto_ou_pela_chave(string repetido)
    {
        await _repo.AddAsync(End("servidor-a:80"));
        var outro = (await _repo.AddAsync(End("servidor-b"))).Host!;

        var novo = await _repo.AddAsync(End(repetido));
        // The duplicate check applies to edits of another host, not just to new entries.
        var edicao = await _repo.UpdateAddressAsync(outro.Id, End(repetido));

        Assert.Equal((false, "Este endereço já está cadastrado."), (novo.Success, novo.Error));
        Assert.Equal("Este endereço já está cadastrado.", edicao.Error);
    }

    [Fact]
    public async Task Resultado_de_host_pausado_e_ignorado_e_historico_sai_com_o_host()
    {
        var log = new CheckLogRepository(_banco.Db);
        var id = (await _repo.AddAsync(End("servidor-a"))).Host!.Id;
        await log.AddAsync(id, Resultado(HostStatus.Online), DateTime.Now);

        await _repo.SetActiveAsync(id, false);
        // A result saved for a paused host is discarded, so the status stays Inativo.
        await _repo.SaveCheckAsync(id, Resultado(HostStatus.Online), DateTime.Now);
        Assert.Equal(HostStatus.Inativo, (await _repo.GetAsync(id))!.LastStatus);

        await _repo.RemoveAsync(id);
        // Removing the host also deletes its log rows.
        Assert.Equal(0, await log.CountAsync());
    }

    [Fact]
    public async Task Historico_mais_antigo_que_a_idade_e_apagado()
    {
        var log = new CheckLogRepository(_banco.Db);
        var id = (await _repo.AddAsync(End("servidor-a"))).Host!.Id;
        // The entries are 31 days and 1 day old. Purging at 30 days removes only the older one,
        // returns 1, and leaves the SemAcesso entry.
        await log.AddAsync(id, Resultado(HostStatus.Online), DateTime.Now.AddDays(-31));
        await log.AddAsync(id, Resultado(HostStatus.SemAcesso), DateTime.Now.AddDays(-1));

        Assert.Equal(1, await log.PurgeOlderThanAsync(TimeSpan.FromDays(30)));
        Assert.Equal(HostStatus.SemAcesso, Assert.Single(await log.GetRecentAsync(id)).Status);
    }
}
