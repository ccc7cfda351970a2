namespace Networmonitor.Models;

/// <summary>Montagem de texto dos provedores: o nome exibido e a porta padrão de cada um.</summary>
public static class DbProviderInfo
{
    /// <summary>
    /// SQLite is left out here, so it is not offered in the provider list even though Nome and
    /// PortaPadrao handle it.
    /// </summary>
    public static IReadOnlyList<DbProvider> Visiveis { get; } =
    [
        DbProvider.Firebird,
        DbProvider.MySql,
        DbProvider.PostgreSql,
    ];

    /// <summary>
    /// Unlike Resumo, which shows any unknown provider as SQLite, this throws for a value outside
    /// the enum.
    /// </summary>
    public static string Nome(DbProvider provider) => provider switch
    {
        DbProvider.Firebird => "Firebird",
        DbProvider.MySql => "MySQL",
        DbProvider.PostgreSql => "PostgreSQL",
        DbProvider.Sqlite => "SQLite",
        _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, "Provedor desconhecido."),
    };

    /// <summary>A porta que costuma ser a do serviço em cada provedor, oferecida como ponto de partida na janela.</summary>
    public static int PortaPadrao(DbProvider provider) => provider switch
    {
        DbProvider.Firebird => 3050,
        DbProvider.MySql => 3306,
        DbProvider.PostgreSql => 5432,
        DbProvider.Sqlite => 0,
        _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, "Provedor desconhecido."),
    };
}
