// Stand-in for OxyPlot.Wpf's PngExporter: hands the rendering on to OxyPlot.SkiaSharp's PngExporter
// and writes the PNG it makes to a file.
using System.IO;

namespace OxyPlot.Wpf
{
    public class PngExporter
    {
        public int Width { get; set; }
        public int Height { get; set; }

        public void ExportToFile(IPlotModel model, string fileName)
        {
            var exporter = new OxyPlot.SkiaSharp.PngExporter { Width = Width, Height = Height };
            using (var stream = File.Create(fileName))
            {
                exporter.Export(model, stream);
            }
        }
    }
}
