// Stand-in for the WPF-UI 2.x library (not served by the package feed here): the appearance enum and
// the ui:Button that the project's XAML uses, mapped to the library's XAML namespace.
using System.Windows;
using System.Windows.Markup;
using Wpf.Ui.Common;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Common
{
    public enum ControlAppearance
    {
        Primary,
        Secondary,
        Info,
        Dark,
        Light,
        Danger,
        Success,
        Caution,
        Transparent
    }
}

namespace Wpf.Ui.Controls
{
    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(nameof(Appearance),
            typeof(ControlAppearance), typeof(Button), new PropertyMetadata(ControlAppearance.Primary));

        public ControlAppearance Appearance
        {
            get { return (ControlAppearance)GetValue(AppearanceProperty); }
            set { SetValue(AppearanceProperty, value); }
        }
    }
}
