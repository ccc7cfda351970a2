using System.Net;
using System.Net.Sockets;
using Networmonitor.Models;
using Networmonitor.Services;

namespace Networmonitor.Tests;

/// <summary>Um arquivo SQLite temporário com o schema aplicado; apagado no Dispose.</summary>
public sealed class BancoTemporario : IAsyncLifetime
{
    public Database Db { get; }

    public BancoTemporario() =>
        Db = new Database(Path.Combine(Path.GetTempPath(), $"networmonitor-{Guid.NewGuid():N}", "teste.db"));

    public Task InitializeAsync() => Db.InicializarAsync();

    public Task DisposeAsync()
    {
        Directory.Delete(Path.GetDirectoryName(Db.Caminho)!, recursive: true);
        return Task.CompletedTask;
    }
}

/// <summary>O DPAPI só existe no Windows: nos testes a senha passa como está.</summary>
public sealed class SenhaEmTextoPuro : ISecretProtector
{
    public string Protect(string textoPuro) => textoPuro;
    public string Unprotect(string textoProtegido) => textoProtegido;
}

/// <summary>Os servidores de teste que o .ci/run sobe, lidos do ambiente.</summary>
public static class Servidores
{
    private static string Env(string nome, string padrao) =>
        Environment.GetEnvironmentVariable(nome) is { Length: > 0 } v ? v : padrao;

    public static string Host => Env("NETWORMONITOR_TEST_HOST", "127.0.0.1");
    public static string Usuario => Env("NETWORMONITOR_TEST_USER", "networmonitor");
    public static string Senha => Env("NETWORMONITOR_TEST_PASSWORD", "networmonitor");

    /// <summary>Um monitor válido para o motor, no modo Conexão.</summary>
    public static DbMonitorConfig Monitor(DbProvider provedor, string nome = "teste") => new()
    {
        Name = nome,
        Provider = provedor,
        Host = Host,
        Port = DbProviderInfo.PortaPadrao(provedor),
        Database = provedor == DbProvider.Firebird
            ? Env("NETWORMONITOR_TEST_FBDB", "/var/lib/firebird/3.0/data/networmonitor.fdb")
            : Env("NETWORMONITOR_TEST_DB", "networmonitor"),
        UserName = Usuario,
        PasswordProtected = Senha,
        TimeoutSeconds = 5,
    };

    /// <summary>Uma porta de 127.0.0.1 em que ninguém escuta.</summary>
    public static int PortaLivre()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }
}
