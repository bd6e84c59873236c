/*
 * A full-screen keypad dialog that builds a code of up to four characters from the captions of the
 * buttons pressed and returns it through Code when OK is clicked. The window is placed on its
 * owner's screen, or on the primary screen, when its source is initialized, then maximized. On
 * load it takes focus for the password box and stays topmost.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WpfLockscreen.Services;

namespace WpfLockscreen
{
    public partial class CodeInputDialog : Window
    {
        public string Code { get; private set; } = string.Empty;

        public CodeInputDialog()
        {
            InitializeComponent();
            Loaded += CodeInputDialog_Loaded;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            try
            {
                // Anche i dialog devono allargarsi su tutto lo schermo
                var screen = ScreenGeometry.ScreenFromWindow(Owner) ?? System.Windows.Forms.Screen.PrimaryScreen;
                // The window is positioned before it is maximized, so it maximizes on the chosen
                // screen.
                if (screen != null) ScreenGeometry.PlaceOnScreen(this, screen);
                WindowState = WindowState.Maximized;
            }
            catch (Exception)
            {
                // If the screen lookup or placement fails, the dialog is still maximized on
                // whatever screen it is on.
                WindowState = WindowState.Maximized;
            }
        }

        private void CodeInputDialog_Loaded(object sender, RoutedEventArgs e)
        {
            Activate();
            Focus();
            CodePasswordBox.Focus();
            Topmost = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Entry is capped at four characters, so further presses are ignored until Clear is
            // pressed.
            if (CodePasswordBox.Password.Length < 4)
            {
                CodePasswordBox.Password += (sender as Button)?.Content?.ToString();
            }
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            CodePasswordBox.Password = string.Empty;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Code is only set here, so closing the dialog any other way leaves it empty.
            Code = CodePasswordBox.Password;
            DialogResult = true;
            Close();
        }
    }
}
