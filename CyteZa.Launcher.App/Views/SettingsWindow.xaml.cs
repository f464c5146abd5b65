using System.Windows;
using CyteZa.Launcher.App.ViewModels;

namespace CyteZa.Launcher.App.Views
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Cabecalho Tecnico do Arquivo:
        /// - Arquivo: SolviRa.App/Views/SettingsWindow.xaml.cs
        /// - Camada de Apresentacao: Code-behind da janela de configuracoes.
        /// </summary>
        public SettingsWindow(SettingsViewModel viewModel)
        {
            // A null argument falls back to a default view model, so ViewModel is never null.
            ViewModel = viewModel ?? new SettingsViewModel();
            InitializeComponent();
            DataContext = ViewModel;

            // The view model closes the window through this event instead of holding a window
            // reference.
            ViewModel.RequestClose += (s, e) => { Close(); };
        }

        public SettingsViewModel ViewModel { get; }

        public SettingsWindow() : this(new SettingsViewModel())
        {
        }
    }
}
