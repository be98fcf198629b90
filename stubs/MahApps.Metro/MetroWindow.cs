// Stand-in for MahApps.Metro (not served by the registry here): only the members that
// StartlePPI uses. MetroWindow is a plain WPF Window with the title-bar option the XAML sets.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        /// <summary>
        /// The value is only stored and no template reads it, so unlike MahApps.Metro it does not
        /// show or hide the title-bar icon.
        /// </summary>
        public static readonly DependencyProperty ShowIconOnTitleBarProperty =
            DependencyProperty.Register(nameof(ShowIconOnTitleBar), typeof(bool), typeof(MetroWindow), new PropertyMetadata(true));

        public bool ShowIconOnTitleBar
        {
            get => (bool)GetValue(ShowIconOnTitleBarProperty);
            set => SetValue(ShowIconOnTitleBarProperty, value);
        }
    }

    /// <summary>
    /// ControlsHelper and TextBoxHelper only store their attached values here and nothing reads
    /// them, whereas MahApps.Metro's control styles use them when drawing.
    /// </summary>
    public static class ControlsHelper
    {
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.RegisterAttached("CornerRadius", typeof(CornerRadius), typeof(ControlsHelper), new PropertyMetadata(new CornerRadius()));

        public static CornerRadius GetCornerRadius(DependencyObject o) => (CornerRadius)o.GetValue(CornerRadiusProperty);

        public static void SetCornerRadius(DependencyObject o, CornerRadius value) => o.SetValue(CornerRadiusProperty, value);
    }

    public static class TextBoxHelper
    {
        public static readonly DependencyProperty IsWaitingForDataProperty =
            DependencyProperty.RegisterAttached("IsWaitingForData", typeof(bool), typeof(TextBoxHelper), new PropertyMetadata(false));

        public static readonly DependencyProperty WatermarkBrushProperty =
            DependencyProperty.RegisterAttached("WatermarkBrush", typeof(System.Windows.Media.Brush), typeof(TextBoxHelper));

        public static readonly DependencyProperty ButtonForegroundProperty =
            DependencyProperty.RegisterAttached("ButtonForeground", typeof(System.Windows.Media.Brush), typeof(TextBoxHelper));

        public static bool GetIsWaitingForData(DependencyObject o) => (bool)o.GetValue(IsWaitingForDataProperty);

        public static void SetIsWaitingForData(DependencyObject o, bool value) => o.SetValue(IsWaitingForDataProperty, value);

        public static System.Windows.Media.Brush GetWatermarkBrush(DependencyObject o) => (System.Windows.Media.Brush)o.GetValue(WatermarkBrushProperty);

        public static void SetWatermarkBrush(DependencyObject o, System.Windows.Media.Brush value) => o.SetValue(WatermarkBrushProperty, value);

        public static System.Windows.Media.Brush GetButtonForeground(DependencyObject o) => (System.Windows.Media.Brush)o.GetValue(ButtonForegroundProperty);

        public static void SetButtonForeground(DependencyObject o, System.Windows.Media.Brush value) => o.SetValue(ButtonForegroundProperty, value);
    }
}
