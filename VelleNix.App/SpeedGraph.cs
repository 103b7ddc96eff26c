/*
 * Keeps a rolling window of download and upload rate samples and draws them as two lines over a
 * grid of four bands. Add appends a pair of samples, drops the oldest once past Capacity,
 * recomputes Peak and requests a redraw. OnRender then scales both lines to the same maximum
 * through Stroke.
 */
using System.Windows;
using System.Windows.Media;

namespace VelleNix.App;

/// <summary>Скользящий график загрузки и раздачи. Скорости в байтах в секунду.</summary>
public sealed class SpeedGraph : FrameworkElement
{
    /// <summary>
    /// The number of samples kept per series; it also fixes the horizontal spacing in Stroke.
    /// </summary>
    public const int Capacity = 120;
    private readonly List<double> download = new();
    private readonly List<double> upload = new();

    public IReadOnlyList<double> Download => download;
    public IReadOnlyList<double> Upload => upload;

    /// <summary>Наибольшая скорость среди точек на графике.</summary>
    public double Peak { get; private set; }

    public void Add(double downloadRate, double uploadRate)
    {
        download.Add(downloadRate);
        upload.Add(uploadRate);
        // Both lists are appended and trimmed together, so their counts always match.
        if (download.Count > Capacity)
        {
            download.RemoveAt(0);
            upload.RemoveAt(0);
        }

        // Peak covers only the retained samples, so it falls once an old spike scrolls out.
        Peak = Math.Max(download.Max(), upload.Max());
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext context)
    {
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        var grid = TryFindResource("BorderBrush") as Brush ?? Brushes.Gainsboro;
        var pen = new Pen(grid, 1);
        for (var line = 1; line < 4; line++)
            context.DrawLine(pen, new Point(0, ActualHeight * line / 4), new Point(ActualWidth, ActualHeight * line / 4));
        // The grid is drawn anyway, but a line needs at least two points.
        if (download.Count < 2) return;
        // A floor of 1024 bytes per second keeps near-idle traffic from filling the full height.
        var scale = Math.Max(Peak, 1024);
        Stroke(context, download, TryFindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue, scale);
        Stroke(context, upload, TryFindResource("SuccessBrush") as Brush ?? Brushes.SeaGreen, scale);
    }

    private void Stroke(DrawingContext context, IReadOnlyList<double> values, Brush brush, double scale)
    {
        var geometry = new StreamGeometry();
        using (var stream = geometry.Open())
        {
            for (var index = 0; index < values.Count; index++)
            {
                // X spacing is based on Capacity rather than the sample count, so a partly filled
                // window occupies only the left part; values above scale are clamped to the top
                // edge.
                var point = new Point(
                    ActualWidth * index / (Capacity - 1),
                    ActualHeight - ActualHeight * Math.Min(1, values[index] / scale));
                if (index == 0) stream.BeginFigure(point, false, false);
                else stream.LineTo(point, true, false);
            }
        }
        geometry.Freeze();
        context.DrawGeometry(null, new Pen(brush, 1.6), geometry);
    }
}
