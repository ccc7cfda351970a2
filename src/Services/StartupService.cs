using Microsoft.Win32;

namespace Networmonitor.Services;

/// <summary>
/// Chave <c>HKCU</c>, nunca <c>HKLM</c>: o monitor arranca na conta de quem está sentado
/// ao PC, não de um administrador ausente.
/// </summary>
public sealed class StartupService
{
    public const string ChavePadrao = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The value name is the namespace name; changing it leaves an old Run entry behind.
    /// </summary>
    public const string ValorPadrao = nameof(Networmonitor);
    public const string ArgumentoMinimizado = "--minimizado";

    private readonly string _subChave;
    private readonly string _valor;
    private readonly string? _exe;

    public StartupService(string? subChave = null, string? nomeValor = null, string? caminhoExe = null)
    {
        _subChave = subChave ?? ChavePadrao;
        _valor = nomeValor ?? ValorPadrao;
        _exe = caminhoExe;
    }

    /// <summary><c>"caminho" --minimizado</c> — as aspas custam-se uma vez e livram-nos de ter de as lembrar.</summary>
    public string Comando
    {
        get
        {
            var exe = _exe ?? Environment.ProcessPath
                     ?? throw new InvalidOperationException("Caminho do executável desconhecido.");
            // Quotes keep a path with spaces as one argument for the Run key.
            return $"\"{exe}\" {ArgumentoMinimizado}";
        }
    }

    public bool IsEnabled()
    {
        using var chave = Registry.CurrentUser.OpenSubKey(_subChave);
        // Only a string value counts as enabled; a value of another kind reads as off.
        return chave?.GetValue(_valor) is string;
    }

    /// <summary><c>true</c> a gravar, <c>false</c> a tirar (ausente é sucesso).</summary>
    public void Apply(bool ligado)
    {
        if (ligado)
        {
            // CreateSubKey opens the key if it exists, so enabling twice just overwrites the same
            // value.
            using var chave = Registry.CurrentUser.CreateSubKey(_subChave, writable: true);
            chave.SetValue(_valor, Comando, RegistryValueKind.String);
        }
        else
        {
            using var chave = Registry.CurrentUser.OpenSubKey(_subChave, writable: true);
            if (chave is null)
            {
                return;
            }
            // Absent value or key are both treated as already off.
            chave.DeleteValue(_valor, throwOnMissingValue: false);
        }
    }

    public string? ValorGravado()
    {
        using var chave = Registry.CurrentUser.OpenSubKey(_subChave);
        return chave?.GetValue(_valor) as string;
    }
}
