using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Dormedex.App.Controls;

/// <summary>A square matrix with a label per row; cell values above 0 are cluster numbers.</summary>
public sealed record CmaMatrixData(IReadOnlyList<string> Labels, int[,] Matrix);

/// <summary>Draws a <see cref="CmaMatrixData"/>: the row labels, then a coloured cell per non-zero value.</summary>
public sealed class CmaMatrixView : Control
{
    private const double CellSize = 12;
    private const double LabelWidth = 240;

    public static readonly StyledProperty<CmaMatrixData?> DataProperty =
        AvaloniaProperty.Register<CmaMatrixView, CmaMatrixData?>(nameof(Data));

    static CmaMatrixView()
    {
        AffectsRender<CmaMatrixView>(DataProperty);
        AffectsMeasure<CmaMatrixView>(DataProperty);
    }

    public CmaMatrixData? Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        int n = Data?.Labels.Count ?? 0;
        return n == 0 ? default : new Size(LabelWidth + n * CellSize, n * CellSize);
    }

    public override void Render(DrawingContext context)
    {
        if (Data is not { } data) return;
        int n = data.Labels.Count;
        var typeface = new Typeface(FontFamily.Default);
        for (int i = 0; i < n; i++)
        {
            var label = new FormattedText(data.Labels[i], CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                typeface, 9, Brushes.Black) { MaxTextWidth = LabelWidth - 4, MaxLineCount = 1 };
            context.DrawText(label, new Point(0, i * CellSize));
            for (int j = 0; j < n; j++)
            {
                int value = data.Matrix[i, j];
                if (value <= 0) continue;
                context.FillRectangle(Heatmap.ClusterBrush(value),
                    new Rect(LabelWidth + j * CellSize, i * CellSize, CellSize - 1, CellSize - 1));
            }
        }
    }
}
