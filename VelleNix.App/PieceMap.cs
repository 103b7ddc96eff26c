/*
 * Draws a torrent's piece completion as coloured cells: a single strip of columns when Compact is
 * set, otherwise a grid of square cells. Bits and Compact are registered to affect rendering, so
 * assigning a new value to either schedules OnRender, which picks DrawStrip or DrawGrid. The grid
 * path groups pieces into cells and places them with Layout. OnMouseMove repeats the same grouping
 * and layout to map the pointer back to a piece for the tooltip.
 */
using System.Windows;
using System.Windows.Media;
using MonoTorrent;

namespace VelleNix.App;

public sealed class PieceMap : FrameworkElement
{
    public static readonly DependencyProperty BitsProperty =
        DependencyProperty.Register(nameof(Bits), typeof(ReadOnlyBitField), typeof(PieceMap),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CompactProperty =
        DependencyProperty.Register(nameof(Compact), typeof(bool), typeof(PieceMap),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public ReadOnlyBitField? Bits
    {
        get => (ReadOnlyBitField?)GetValue(BitsProperty);
        set => SetValue(BitsProperty, value);
    }

    public bool Compact { get => (bool)GetValue(CompactProperty); set => SetValue(CompactProperty, value); }
    /// <summary>
    /// Zero when Bits is unset.
    /// </summary>
    public int Count => Bits?.Length ?? 0;

    /// <summary>
    /// Resolved on every access, so a changed theme resource is used on the next render; a fixed
    /// colour is used when the resource is missing.
    /// </summary>
    private Brush Full => TryFindResource("AccentBrush") as Brush ?? Brushes.DodgerBlue;
    private Brush Empty => TryFindResource("SoftBrush") as Brush ?? Brushes.Gainsboro;

    protected override void OnRender(DrawingContext context)
    {
        // Nothing is drawn without bits, or before layout has given the element a width.
        if (Bits is not { } bits || bits.Length == 0 || ActualWidth <= 0) return;
        if (Compact) { DrawStrip(context, bits); return; }
        DrawGrid(context, bits);
    }

    private void DrawStrip(DrawingContext context, ReadOnlyBitField bits)
    {
        // There is at most one column per pixel and never more columns than pieces. For example,
        // 1000 pieces in 250 pixels give 250 columns of 4 pieces each, while 10 pieces give 10
        // columns.
        var width = Math.Min(bits.Length, Math.Max(8, (int)ActualWidth));
        var cell = ActualWidth / width;
        for (var column = 0; column < width; column++)
        {
            // The long arithmetic keeps column × piece count from overflowing int on large
            // torrents.
            var from = (int)((long)column * bits.Length / width);
            var to = (int)((long)(column + 1) * bits.Length / width);
            var complete = to > from;
            // A column is filled only when every piece in its range is complete; the loop stops at
            // the first missing piece, and an empty range counts as not complete.
            for (var index = from; index < to && complete; index++) complete = bits[index];
            // Taking half a pixel off leaves a gap between columns, and the width never drops
            // below one pixel.
            context.DrawRectangle(complete ? Full : Empty, null,
                new Rect(column * cell, 0, Math.Max(1, cell - 0.5), ActualHeight));
        }
    }

    private void DrawGrid(DrawingContext context, ReadOnlyBitField bits)
    {
        // From 8000 pieces each cell stands for a group; with 10000 pieces the step is 2, so 5000
        // cells are drawn, and the grid is laid out for the cells.
        var step = Math.Max(1, bits.Length / 4000);
        Layout((bits.Length + step - 1) / step, out var columns, out var rows);
        var cell = ActualWidth / columns;
        var rowHeight = ActualHeight / rows;
        // Cells are square, sized by the smaller of column width and row height, minus one pixel
        // for spacing.
        var size = Math.Max(1, Math.Min(cell, rowHeight) - 1);
        for (var index = 0; index < bits.Length; index += step)
        {
            var complete = true;
            for (var end = index; end < Math.Min(index + step, bits.Length) && complete; end++) complete = bits[end];
            // index / step is the cell number, and cells fill the grid row by row.
            var column = index / step % columns;
            var row = index / step / columns;
            context.DrawRoundedRectangle(complete ? Full : Empty, null,
                new Rect(column * cell, row * rowHeight, size, size), 1, 1);
        }
    }

    private void Layout(int count, out int columns, out int rows)
    {
        // Columns grow with the square root of count times the aspect ratio, so cells come out
        // roughly square. For example, 100 cells in 400×100 give sqrt(400) = 20 columns and 5
        // rows.
        columns = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(count * ActualWidth / Math.Max(1, ActualHeight))));
        // There are never more columns than cells, so a short count stays on one row without empty
        // slots.
        columns = Math.Min(columns, count);
        rows = (int)Math.Ceiling(count / (double)columns);
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // The compact strip gets no tooltip.
        if (Compact || Bits is not { } bits || bits.Length == 0 || ActualWidth <= 0) return;
        // Hit testing uses the same grouping and Layout as DrawGrid: the tooltip names the first
        // piece of the cell and the cell's state.
        var step = Math.Max(1, bits.Length / 4000);
        Layout((bits.Length + step - 1) / step, out var columns, out var rows);
        var position = e.GetPosition(this);
        var column = (int)(position.X / (ActualWidth / columns));
        var row = (int)(position.Y / (ActualHeight / rows));
        var piece = (row * columns + column) * step;
        var complete = true;
        // A pointer past the last drawn cell can yield a piece beyond the end; the range check
        // below then clears the tooltip.
        for (var end = piece; end >= 0 && end < Math.Min(piece + step, bits.Length) && complete; end++) complete = bits[end];
        ToolTip = piece >= 0 && piece < bits.Length ? $"Кусок {piece + 1} из {bits.Length}: {(complete ? "скачан" : "не скачан")}" : null;
    }
}
