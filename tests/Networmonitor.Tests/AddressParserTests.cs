/*
 * Checks AddressParser.Parse three ways: accepted inputs with their host, port, scheme and check
 * description; rejected inputs with their exact error text; and the host-name length limit.
 */
using Networmonitor.Services;

namespace Networmonitor.Tests;

public class AddressParserTests
{
    /// <summary>
    /// The rows show trimming, a lowercased host, the https default port 443, an explicit port
    /// winning over the scheme, bracketed IPv6 with a port, bare IPv6 with none, and a path and
    /// query being dropped.
    /// </summary>
    [Theory]
    [InlineData("  8.8.8.8 ", "8.8.8.8", null, null, "Ping")]
    [InlineData("servidor.local:8080", "servidor.local", 8080, null, "Ping + porta 8080")]
    [InlineData("https://Site.com/caminho", "site.com", 443, "https", "Ping + porta 443")]
    [InlineData("ftp://site.com:2121", "site.com", 2121, "ftp", "Ping + porta 2121")]
    [InlineData("[::1]:8080", "::1", 8080, null, "Ping + porta 8080")]
    [InlineData("fe80::1", "fe80::1", null, null, "Ping")]
    [InlineData("estacao_7.", "estacao_7.", null, null, "Ping")]
    [InlineData("site.com:81/path?x=1", "site.com", 81, null, "Ping + porta 81")]
    public void Formas_aceitas(string entrada, string host, int? porta, string? esquema, string descricao)
    {
        var r = AddressParser.Parse(entrada);

        Assert.True(r.Success, r.Error);
        // All four fields are compared as one tuple, so a failure shows every value at once.
        Assert.Equal((host, porta, esquema, descricao), (r.Address!.Host, r.Address.Port, r.Address.Scheme, r.Address.CheckDescription));
    }

    /// <summary>
    /// Messages are compared character for character, so rewording any error in the parser breaks
    /// these rows.
    /// </summary>
    [Theory]
    [InlineData("   ", "Informe um endereço.")]
    [InlineData("a b", "O endereço não pode conter espaços.")]
    [InlineData("/caminho", "Informe um endereço.")]
    [InlineData("foo://site.com", "Informe a porta: o esquema \"foo\" não tem porta padrão.")]
    [InlineData("[::1", "Colchete de IPv6 não fechado.")]
    [InlineData("[::1]x", "Texto inesperado após o IPv6.")]
    [InlineData("[1.2.3.4]", "IPv6 inválido.")]
    [InlineData("1:2:zz", "IPv6 inválido. Use colchetes para informar porta: [::1]:8080.")]
    [InlineData("8.8.256.1", "IPv4 inválido.")]
    [InlineData("-host", "Nome de host inválido.")]
    [InlineData(":80", "Host não informado.")]
    [InlineData("host:+80", "Porta inválida (use um número de 1 a 65535).")]
    [InlineData("host:65536", "Porta inválida (use um número de 1 a 65535).")]
    public void Erros_com_mensagem(string entrada, string erro)
    {
        var r = AddressParser.Parse(entrada);

        Assert.False(r.Success);
        Assert.Equal(erro, r.Error);
    }

    [Fact]
    public void Nome_longo_demais()
    {
        // A name of 254 characters is rejected; no other length is tested here.
        Assert.Equal("Nome de host muito longo.", AddressParser.Parse(new string('a', 254)).Error);
    }
}
