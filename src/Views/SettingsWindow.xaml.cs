/*
 * Shows the settings view model as a dialog, closing it with DialogResult set to whether it saved.
 */
using System.Windows;
using Networmonitor.ViewModels;

namespace Networmonitor.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow(SettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += (_, salvou) => DialogResult = salvou;
    }
}
