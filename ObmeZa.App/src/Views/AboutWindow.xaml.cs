/*
 * Shows an about dialog with the executing assembly's version and a button that closes it.
 */
using System.Reflection;
using System.Windows;

namespace ObmeZa.App.Views
{
    public partial class AboutWindow : Wpf.Ui.Controls.FluentWindow
    {
        public AboutWindow()
        {
            InitializeComponent();
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            VersionText.Text = version is null ? "Version 1.0" : "Version " + version.ToString(3);
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
