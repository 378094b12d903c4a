/*
 * Builds a confirmation dialog from caller-supplied title, message and button texts and returns
 * the choice through DialogResult. A null cancel text hides the cancel button. Destructive mode
 * restyles the confirm button and makes cancel the default.
 */
using System.Windows;

namespace ObmeZa.App.Views
{
    /// <summary>
    /// Simple, friendly confirmation dialog instead of the raw <see cref="MessageBox"/>.
    /// </summary>
    public partial class ConfirmWindow : Wpf.Ui.Controls.FluentWindow
    {
        public ConfirmWindow(string title, string message, string confirmText, string? cancelText, bool destructive)
        {
            InitializeComponent();
            Title = title;
            TitleText.Text = title;
            MessageText.Text = message;
            ConfirmButton.Content = confirmText;

            // TryFindResource returns null when the style is missing, so the button then keeps its
            // normal look.
            if (destructive && TryFindResource("Els.Button.Danger") is Style dangerStyle)
            {
                ConfirmButton.Style = dangerStyle;
            }

            if (cancelText is null)
            {
                CancelButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                CancelButton.Content = cancelText;
            }

            // Destructive actions use the safer default: the cancel button is focused.
            if (destructive && cancelText is not null)
            {
                ConfirmButton.IsDefault = false;
                CancelButton.IsDefault = true;
                // Focus is set on Loaded because the button cannot take focus before the window is
                // shown.
                Loaded += (_, _) => CancelButton.Focus();
            }
        }

        private void OnConfirm(object sender, RoutedEventArgs e) => DialogResult = true;
        private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
