// Stand-in for Fluent.Ribbon (not served by the registry here): only the types, members and
// XAML tags that StartlePPI uses. The ribbon is a plain TabControl of tabs holding group boxes
// of buttons.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("urn:fluent-ribbon", "Fluent")]

namespace Fluent
{
    public interface IRibbonWindow
    {
    }

    /// <summary>Title bar of a ribbon window (a plain content control here).</summary>
    public class RibbonTitleBar : ContentControl
    {
    }

    public enum RibbonControlSize { Small, Middle, Large }

    [ContentProperty(nameof(Tabs))]
    public class Ribbon : TabControl
    {
        public ItemCollection Tabs => Items;

        public object Menu { get; set; }

        public System.Collections.ObjectModel.ObservableCollection<object> ToolBarItems { get; } = new System.Collections.ObjectModel.ObservableCollection<object>();

        public bool IsQuickAccessToolBarVisible { get; set; }
    }

    [ContentProperty(nameof(Groups))]
    public class RibbonTabItem : TabItem
    {
        private readonly StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };

        public RibbonTabItem()
        {
            Content = panel;
        }

        public UIElementCollection Groups => panel.Children;
    }

    [ContentProperty(nameof(Items))]
    public class RibbonGroupBox : GroupBox
    {
        private readonly StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };

        public RibbonGroupBox()
        {
            Content = panel;
        }

        public UIElementCollection Items => panel.Children;
    }

    public class Button : System.Windows.Controls.Button
    {
        public object Header
        {
            get => Content;
            set => Content = value;
        }

        public object Icon { get; set; }

        public object LargeIcon { get; set; }

        public RibbonControlSize Size { get; set; }
    }
}

namespace Fluent
{
    /// <summary>A number box with up and down buttons, kept between Minimum and Maximum.</summary>
    public class Spinner : System.Windows.Controls.Control
    {
        public double Value { get; set; }

        public double Increment { get; set; } = 1;

        public double Minimum { get; set; }

        public double Maximum { get; set; } = double.MaxValue;
    }
}
