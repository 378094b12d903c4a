// STAND-IN for the WPF-UI control library (no registry here serves it). It offers only the two
// controls the App uses, mapped to the library's XAML namespace, and looks like plain WPF.
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Controls;

/// <summary>A window; the real library draws it in the Fluent style.</summary>
public class FluentWindow : Window
{
}

/// <summary>An on/off switch; here a plain toggle button showing its content.</summary>
public class ToggleSwitch : ToggleButton
{
}
