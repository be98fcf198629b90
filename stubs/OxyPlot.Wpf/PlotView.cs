// Stand-in for OxyPlot.Wpf (not served by the registry here; OxyPlot.Core is used as it is):
// only the members that StartlePPI uses. PlotView holds a PlotModel and lets OxyPlot.Core
// lay it out; it draws nothing itself.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using OxyPlot;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null, (d, e) => ((PlotView)d).InvalidatePlot()));

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        public void InvalidatePlot(bool updateData = true)
        {
            ((IPlotModel)Model)?.Update(updateData);
        }
    }
}
