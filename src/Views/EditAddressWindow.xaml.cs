using System.Windows;

namespace Networmonitor.Views;

/// <summary>Pede um endereço novo, já preenchido com o atual.</summary>
public partial class EditAddressWindow : Window
{
    public EditAddressWindow(string? atual)
    {
        InitializeComponent();
        CaixaEndereco.Text = atual ?? "";
        CaixaEndereco.SelectAll();
    }

    /// <summary>O texto digitado, quando confirmado.</summary>
    public string Endereco { get; private set; } = "";

    private void AoConfirmar(object sender, RoutedEventArgs e)
    {
        Endereco = CaixaEndereco.Text;
        DialogResult = true;
    }
}
