/*
 * Asks for a password in a modal window. Prompt returns the typed text when OK is pressed, and
 * null when the user cancels, presses Escape or closes the window. Focus goes to the password box
 * once the window loads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alvolio.ERP.Views.Common
{
    public partial class PasswordPromptWindow : Window
    {
        /// <summary>
        /// Set only by OK, so it stays empty on every other exit.
        /// </summary>
        public string EnteredPassword { get; private set; } = "";

        public PasswordPromptWindow(string message)
        {
            InitializeComponent();
            TbMessage.Text = message;
            // Focus is set on Loaded because the box cannot take focus before the window is shown.
            Loaded += (_, _) => PbInput.Focus();
        }

        public static string? Prompt(string message, Window? owner = null)
        {
            var win = new PasswordPromptWindow(message);
            if (owner != null) win.Owner = owner;
            // Only a true DialogResult, which only BtnOk_Click sets, returns the text. A false or
            // null result gives null.
            return win.ShowDialog() == true ? win.EnteredPassword : null;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            EnteredPassword = PbInput.Password;
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape cancels in the same way as the Cancel button.
            if (e.Key == Key.Escape)
                DialogResult = false;
        }
    }
}
