using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

using Networmonitor.Models;

namespace Networmonitor.Services;

/// <summary>
/// Interpreta o endereço digitado pelo usuário, convertendo-o em host e porta conforme o
/// que foi escrito e o esquema informado.
/// </summary>
public static partial class AddressParser
{
    private const string MsgVazio = "Informe um endereço.";

    /// <summary>
    /// Nome de host DNS (rótulo a rótulo), sem pontos no começo/fim e sem hífen no início ou
    /// fim de cada nome. Inclui o sublinhado, usado em registros de serviço (ex.: "_sip._tcp").
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_]([A-Za-z0-9_-]{0,61}[A-Za-z0-9_])?$")]
    private static partial Regex RotuloDns();

    /// <summary>
    /// IPv4 no formato estrito (quatro octetos de 0 a 255, sem zeros à esquerda).
    /// </summary>
    [GeneratedRegex(@"^(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)(\.(25[0-5]|2[0-4]\d|1\d\d|[1-9]?\d)){3}$")]
    private static partial Regex Ipv4Estrito();

    public static AddressParseResult Parse(string? entrada)
    {
        var texto = entrada?.Trim() ?? "";

        if (texto.Length == 0)
        {
            return AddressParseResult.Fail(MsgVazio);
        }

        if (texto.Any(char.IsWhiteSpace))
        {
            return AddressParseResult.Fail("O endereço não pode conter espaços.");
        }

        // Any "://" routes to the URL parser; everything else is treated as host, host:port or
        // IPv6.
        return texto.Contains("://", StringComparison.Ordinal) ? ParseUrl(texto) : ParseHostPorta(texto);
    }

    private static AddressParseResult ParseUrl(string texto)
    {
        if (!Uri.TryCreate(texto, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
        {
            return AddressParseResult.Fail("URL inválida.");
        }

        if (uri.Port <= 0)
        {
            return AddressParseResult.Fail($"Informe a porta: o esquema \"{uri.Scheme}\" não tem porta padrão.");
        }

        // DnsSafeHost tira os colchetes de um IPv6.
        var host = uri.DnsSafeHost;
        var erroHost = ValidarHost(host);

        return erroHost is null
            ? AddressParseResult.Ok(new ParsedAddress(texto, host, uri.Port, uri.Scheme.ToLowerInvariant()))
            : AddressParseResult.Fail(erroHost);
    }

    /// <remarks>
    /// Endereços no formato host ou host:porta (sem o esquema://) são válidos.
    /// </remarks>
    private static AddressParseResult ParseHostPorta(string texto)
    {
        // Descarta caminho/fragmento acidental (ex.: colado de uma URL).
        var corte = texto.IndexOfAny(['/', '?', '#']);
        if (corte >= 0)
        {
            // Example: "example.com:8080/path?x" becomes "example.com:8080" before the port is
            // split off.
            texto = texto[..corte];
        }

        if (texto.Length == 0)
        {
            return AddressParseResult.Fail(MsgVazio);
        }

        string host;
        string? porta = null;

        if (texto[0] == '[')
        {
            // IPv6 entre colchetes: [::1] ou [::1]:8080
            var fim = texto.IndexOf(']');
            if (fim < 0)
            {
                return AddressParseResult.Fail("Colchete de IPv6 não fechado.");
            }

            host = texto[1..fim];
            var resto = texto[(fim + 1)..];

            if (resto.Length > 0)
            {
                if (resto[0] != ':')
                {
                    return AddressParseResult.Fail("Texto inesperado após o IPv6.");
                }
                // "[::1]:" leaves an empty port string, which the port check below rejects.
                porta = resto[1..];
            }

            if (!IPAddress.TryParse(host, out var balan) || balan.AddressFamily != AddressFamily.InterNetworkV6)
            {
                return AddressParseResult.Fail("IPv6 inválido.");
            }
        }
        else
        {
            var dois = texto.Count(c => c == ':');

            if (dois > 1)
            {
                // IPv6 puro, sem colchetes não pode informar porta — não existe como
                // desambiguar o separador, então exigimos os colchetes.
                if (!IPAddress.TryParse(texto, out var balan) || balan.AddressFamily != AddressFamily.InterNetworkV6)
                {
                    return AddressParseResult.Fail("IPv6 inválido. Use colchetes para informar porta: [::1]:8080.");
                }
                // A bare IPv6 skips ValidarHost and keeps the whole text as host, with no port.
                return AddressParseResult.Ok(new ParsedAddress(texto, texto, null, null));
            }

            if (dois == 1)
            {
                var i = texto.IndexOf(':');
                host = texto[..i];
                porta = texto[(i + 1)..];
            }
            else
            {
                host = texto;
            }

            var erroHost = ValidarHost(host);
            if (erroHost is not null)
            {
                return AddressParseResult.Fail(erroHost);
            }
        }

        int? numeroPorta = null;

        if (porta is not null)
        {
            // The ASCII-digit check rejects signs and spaces that int.TryParse would accept; "+80"
            // fails here.
            if (porta.Length == 0 || porta.Any(c => !char.IsAsciiDigit(c)) || !int.TryParse(porta, out var n) || n is < 1 or > 65535)
            {
                return AddressParseResult.Fail("Porta inválida (use um número de 1 a 65535).");
            }
            numeroPorta = n;
        }

        // ParsedAddress receives the trimmed text, without any cut-off path, as its original text.
        return AddressParseResult.Ok(new ParsedAddress(texto, host, numeroPorta, null));
    }

    /// <summary>Valida o host (nome DNS ou IP). Retorna a mensagem de erro, ou nulo se válido.</summary>
    private static string? ValidarHost(string host)
    {
        if (host.Length == 0)
        {
            return "Host não informado.";
        }

        // 253 characters is the DNS limit for a full name written without the trailing dot.
        if (host.Length > 253)
        {
            return "Nome de host muito longo.";
        }

        if (host.Contains(':'))
        {
            return IPAddress.TryParse(host, out _) ? null : "IPv6 inválido.";
        }

        // Só dígitos e pontos, mas não é um IPv4 estrito (ex.: 8.8.256): na dúvida, nunca como hostname.
        if (host.All(c => char.IsAsciiDigit(c) || c == '.'))
        {
            return Ipv4Estrito().IsMatch(host) ? null : "IPv4 inválido.";
        }

        // One trailing dot is allowed as a fully qualified name; an empty label elsewhere ("a..b")
        // fails the label regex.
        var rotulos = host.TrimEnd('.').Split('.');
        return rotulos.All(r => RotuloDns().IsMatch(r)) ? null : "Nome de host inválido.";
    }
}
