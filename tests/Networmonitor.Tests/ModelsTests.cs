/*
 * Tests MemorySnapshot, which turns a total/available memory reading into a usage percentage, a
 * level and footer texts. It also tests that the SQLite migrations can run twice on the same file
 * without losing data.
 */
using Networmonitor.Models;
using Networmonitor.Services;

namespace Networmonitor.Tests;

public class MemorySnapshotTests
{
    private const ulong Gb = 1024UL * 1024 * 1024;

    [Fact]
    public void Leitura_vira_textos_do_rodape()
    {
        // The reading is 10 GB total and 4.2 GB available. That means 5.8 GB used, which is 58%
        // and Normal; the texts use a decimal comma.
        var s = MemorySnapshot.Calcular(new MemoryReading(10 * Gb, 42 * Gb / 10));

        Assert.Equal((58, MemoryLevel.Normal), (s.Percentual, s.Nivel));
        Assert.Equal("Mem usada: 5,8 GB (58%)", s.UsadaTexto);
        Assert.Equal("Mem usada 58% – disponível 4,2 GB", s.RodapeDica);
    }

    [Theory]
    [InlineData(795, MemoryLevel.Atencao, 80)]
    [InlineData(900, MemoryLevel.Critico, 90)]
    public void Niveis_pelo_percentual_usado(ulong usadosPorMil, MemoryLevel nivel, int percentual)
    {
        // With a total of 1000, 795 used rounds to 80% and gives Atencao, while 900 gives 90% and
        // Critico.
        var s = MemorySnapshot.Calcular(new MemoryReading(1000, 1000 - usadosPorMil));

        Assert.Equal((nivel, percentual), (s.Nivel, s.Percentual));
    }

    [Fact]
    public void Sem_leitura_e_disponivel_acima_do_total()
    {
        // A missing reading, or a total of zero, returns the shared Indisponivel instance rather
        // than dividing by zero.
        Assert.Same(MemorySnapshot.Indisponivel, MemorySnapshot.Calcular(null));
        Assert.Same(MemorySnapshot.Indisponivel, MemorySnapshot.Calcular(new MemoryReading(0, 5)));
        Assert.Equal("Mem —", MemorySnapshot.Indisponivel.RodapeTextoCurto);
        // Available memory above the total clamps usage to 0% and 0 GB, so the value never goes
        // negative.
        var folgada = MemorySnapshot.Calcular(new MemoryReading(10, 20));
        Assert.Equal((0, 0.0), (folgada.Percentual, folgada.UsadaGb));
    }
}

public sealed class DatabaseTests
{
    [Fact]
    public async Task Migracoes_rodam_uma_vez_e_de_novo_no_mesmo_arquivo()
    {
        // This class has no IAsyncLifetime, so the test disposes the database itself in finally.
        var banco = new BancoTemporario();
        await banco.InitializeAsync();
        try
        {
            var id = (await new HostRepository(banco.Db).AddAsync(AddressParser.Parse("servidor").Address!)).Host!.Id;

            // Initialisation runs again on a file that already holds a host. The host must
            // survive, and the version must stay at 2.
            await banco.Db.InicializarAsync();

            await using var conn = await banco.Db.OpenAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA user_version;";
            Assert.Equal(2L, await cmd.ExecuteScalarAsync());
            Assert.NotNull(await new HostRepository(banco.Db).GetAsync(id));
            Assert.Empty(await new DbMonitorRepository(banco.Db).GetAllAsync());
        }
        finally
        {
            await banco.DisposeAsync();
        }
    }
}
