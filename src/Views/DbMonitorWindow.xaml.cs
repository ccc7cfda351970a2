using System.Windows;
using Networmonitor.ViewModels;

namespace Networmonitor.Views;

/// <summary>Cadastro de um monitor de banco; quem abre carrega o view model e lê SavedId.</summary>
public partial class DbMonitorWindow : Window
{
    public DbMonitorWindow(DbMonitorEditViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // A PasswordBox não tem binding: o texto vai para o view model a cada mudança.
        CaixaSenha.PasswordChanged += (_, _) => viewModel.Password = CaixaSenha.Password;
        viewModel.CloseRequested += (_, salvou) => DialogResult = salvou;
    }
}
