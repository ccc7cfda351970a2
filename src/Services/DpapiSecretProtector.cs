using System.Security.Cryptography;
using System.Text;

namespace Networmonitor.Services;

/// <summary>
/// Cifra com o DPAPI do Windows em escopo de usuário: só a conta que cifrou consegue abrir, no
/// mesmo PC. Por isso não serve para o "Copiar backup": a senha do banco ficaria ilegível no PC novo.
/// </summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
    /// <summary>Marcador de versão e entropia. Nada a ver com aleatoriedade: o DPAPI já usa um segredo de verdade, isto só separa os formatos.</summary>
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("Networmonitor.DbSecret.v1");

    public string Protect(string textoPuro)
    {
        // Empty input stays empty instead of becoming a ciphertext, so "no password" is stored as
        // an empty string.
        if (string.IsNullOrEmpty(textoPuro)) return "";
        // The same entropy bytes must be passed to Unprotect; changing this string makes every
        // stored password unreadable.
        var cifrado = ProtectedData.Protect(Encoding.UTF8.GetBytes(textoPuro), Entropia,
                                            DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(cifrado);
    }

    public string Unprotect(string textoProtegido)
    {
        if (string.IsNullOrEmpty(textoProtegido)) return "";
        // Throws on text that is not Base64, or that was encrypted by another user or on another
        // machine.
        var puro = ProtectedData.Unprotect(Convert.FromBase64String(textoProtegido), Entropia,
                                           DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(puro);
    }
}
