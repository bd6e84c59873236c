using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using WpfLockscreen.Services.Interfaces;

namespace WpfLockscreen
{
    /// <summary>
    /// The download-settings window: "Update settings" downloads this simulator's settings and
    /// simulator data; its dialog result is true once the settings came back, false when cancelled.
    /// The caller then re-reads the local simulator data.
    /// </summary>
    public partial class SetingsUpdater : Window
    {
        public SetingsUpdater()
        {
            InitializeComponent();
        }

        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            var services = App.Services;
            IsEnabled = false;
            var configuration = services.GetRequiredService<IConfigurationService>();
            if (await services.GetRequiredService<IAppSettingsService>().RefreshSettingsAsync(configuration.GetConfigValue("SimulatorId")))
            {
                await configuration.RefreshSimulatorDataFromApiAsync();
                if (IsVisible) // not closed while downloading
                {
                    DialogResult = true;
                }

                return;
            }

            StatusText.Text = "The settings could not be downloaded. Check the connection and try again.";
            IsEnabled = true;
        }
    }
}
