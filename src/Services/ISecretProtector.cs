namespace Networmonitor.Services;

/// <summary>
/// Cofre de texto curto (senhas).
/// </summary>
public interface ISecretProtector
{
    /// <summary>Texto puro → protegido.</summary>
    string Protect(string textoPuro);

    /// <summary>Protegido → texto puro.</summary>
    string Unprotect(string textoProtegido);
}
