using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Dormedex.Core.Dna;

namespace Dormedex.App.Controls;

/// <summary>One segment drawn on its chromosome's length: a grey track with the span filled in.</summary>
public sealed class SegmentSpanBar : Control
{
    public static readonly StyledProperty<int> ChrProperty =
        AvaloniaProperty.Register<SegmentSpanBar, int>(nameof(Chr));
    public static readonly StyledProperty<double> StartProperty =
        AvaloniaProperty.Register<SegmentSpanBar, double>(nameof(Start));
    public static readonly StyledProperty<double> EndProperty =
        AvaloniaProperty.Register<SegmentSpanBar, double>(nameof(End));
    public static readonly StyledProperty<string?> FillHexProperty =
        AvaloniaProperty.Register<SegmentSpanBar, string?>(nameof(FillHex));

    private static readonly IBrush TrackBrush = new ImmutableSolidColorBrush(Color.Parse("#E4E8EC"));

    static SegmentSpanBar()
    {
        AffectsRender<SegmentSpanBar>(ChrProperty, StartProperty, EndProperty, FillHexProperty);
    }

    public int Chr { get => GetValue(ChrProperty); set => SetValue(ChrProperty, value); }
    public double Start { get => GetValue(StartProperty); set => SetValue(StartProperty, value); }
    public double End { get => GetValue(EndProperty); set => SetValue(EndProperty, value); }
    public string? FillHex { get => GetValue(FillHexProperty); set => SetValue(FillHexProperty, value); }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        context.FillRectangle(TrackBrush, bounds);
        long length = Chromosome.LengthBp(Chr);
        if (length <= 0) return;
        double x0 = Math.Clamp(Start / length, 0, 1) * bounds.Width;
        double x1 = Math.Clamp(End / length, 0, 1) * bounds.Width;
        IBrush fill = Color.TryParse(FillHex, out var color) ? new ImmutableSolidColorBrush(color) : Brushes.SteelBlue;
        context.FillRectangle(fill, new Rect(x0, 0, Math.Max(1, x1 - x0), bounds.Height));
    }
}
