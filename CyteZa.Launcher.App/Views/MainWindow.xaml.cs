/*
 * Code-behind for the main window that binds to a view model and turns its requests into window
 * actions such as minimize, close and opening settings. A DispatcherTimer advances the banner
 * every seven seconds once the window loads. On close the timer stops and the view model is
 * disposed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CyteZa.Launcher.App.ViewModels;

namespace CyteZa.Launcher.App.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Cabecalho Tecnico do Arquivo:
        /// - Arquivo: SolviRa.App/Views/MainWindow.xaml.cs
        /// - Camada de Apresentacao: Code-behind da janela principal.
        /// </summary>
        public MainWindow(MainViewModel viewModel)
        {
            // A null argument falls back to a fresh view model, so ViewModel is never null
            // afterwards.
            ViewModel = viewModel ?? new MainViewModel();
            InitializeComponent();
            DataContext = ViewModel;

            ViewModel.RequestOpenSettings += OnRequestOpenSettings;
            ViewModel.RequestMinimizeWindow += (s, e) => { WindowState = System.Windows.WindowState.Minimized; };
            ViewModel.RequestCloseWindow += (s, e) => { Close(); };

            // DispatcherTimer raises Tick on the UI thread, so NextBanner can change bound
            // properties directly.
            System.Windows.Threading.DispatcherTimer bannerTimer = new System.Windows.Threading.DispatcherTimer();
            bannerTimer.Interval = TimeSpan.FromSeconds(7.0);
            bannerTimer.Tick += (s, e) => { ViewModel.NextBanner(); };

            Loaded += async (s, e) =>
            {
                // The timer starts before the awaited update check, so banners rotate while the
                // check runs.
                bannerTimer.Start();
                await ViewModel.RunStartupUpdateCheckAsync();
            };

            Closed += (s, e) =>
            {
                bannerTimer.Stop();
                ViewModel?.Dispose();
            };
        }

        public MainViewModel ViewModel { get; }

        public MainWindow() : this(new MainViewModel())
        {
        }

        private void OnRequestOpenSettings(object? sender, EventArgs e)
        {
            SettingsWindow settingsWin = new SettingsWindow(new SettingsViewModel(ViewModel.PathResolver));
            settingsWin.Owner = this;
            // ShowDialog blocks until the settings window closes, so the reload below sees any
            // saved changes.
            settingsWin.ShowDialog();
            ViewModel.ReloadSettingsAndRefreshPrerequisites();
        }
    }
}
