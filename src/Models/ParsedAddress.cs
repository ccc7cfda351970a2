namespace Networmonitor.Models;

/// <summary>
/// Endereço informado pelo usuário, decomposto:
/// <c>8.8.8.8</c>, <c>8.8.8.8:443</c>, <c>https://site.com</c>, <c>estacao_7</c>.
/// <para><see cref="Host"/> vem sem esquema nem porta.</para>
/// </summary>
public sealed record ParsedAddress(
    string Original,
    string Host,
    int? Port,
    string Scheme)
{
    /// <summary>
    /// A port decides between ping alone and ping plus TCP.
    /// </summary>
    public bool HasPort => Port.HasValue;

    /// <summary>Chave (host, porta) sem diferenciar maiúscula/minúscula.</summary>
    public string Key => Port.HasValue
        ? $"{Host.ToLowerInvariant()}:{Port}"
        : Host.ToLowerInvariant();

    /// <summary>Texto que informa como a consulta é feita.</summary>
    public string CheckDescription => Port.HasValue
        ? $"Ping + porta {Port}"
        : "Ping";
}

/// <summary>
/// Resultado da validação de um endereço: sucesso <i>ou</i> uma mensagem de erro.
/// </summary>
public sealed record AddressParseResult(ParsedAddress? Address, string? Error)
{
    /// <summary>
    /// Success depends only on Address; Error is expected to be null when this is true.
    /// </summary>
    public bool Success => Address is not null;

    /// <summary>
    /// Ok and Fail keep exactly one of Address and Error set.
    /// </summary>
    public static AddressParseResult Ok(ParsedAddress a) => new(a, null);
    public static AddressParseResult Fail(string erro) => new(null, erro);
}
