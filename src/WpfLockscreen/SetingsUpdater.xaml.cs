using System.Windows;

namespace WpfLockscreen
{
    /// <summary>
    /// The download-settings window: its dialog result is true when the user asks for a settings
    /// update, false when cancelled. The caller does the reload.
    /// </summary>
    public partial class SetingsUpdater : Window
    {
        public SetingsUpdater()
        {
            InitializeComponent();
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
