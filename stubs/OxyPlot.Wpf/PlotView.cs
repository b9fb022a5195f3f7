// Stand-in for OxyPlot.Wpf's PlotView: a plain WPF control that holds the plot model.
// It does not render the model; no plot renderer is rebuilt here.
using System.Windows.Controls;

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public PlotModel Model { get; set; }
    }
}
