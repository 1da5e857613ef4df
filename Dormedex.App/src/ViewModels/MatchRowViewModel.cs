using Avalonia.Media;
using Avalonia.Media.Immutable;
using Dormedex.Core.Model;

namespace Dormedex.App.ViewModels;

/// <summary>One line of the Matches grid: the match list row with its source and status named.</summary>
public sealed class MatchRowViewModel
{
    public MatchRowViewModel(MatchListRow row, ReferenceData reference)
    {
        RelativeId = row.RelativeId;
        Name = row.Name;
        SharedCm = row.DnaShared;
        LargestSegmentCm = row.LargestSegment;
        SegmentCount = row.SegmentCount;
        Relationship = row.Relationship;
        Side = row.Side;
        Source = reference.SourceName((int?)row.DataSource);
        Status = reference.StatusName((int?)row.Status);
        // A source without a colour leaves the marker blank. Immutable brushes may be made off the UI thread.
        SourceBrush = reference.Source((int?)row.DataSource)?.Color is { } c
            ? new ImmutableSolidColorBrush(Color.FromRgb(c.R, c.G, c.B))
            : Brushes.Transparent;
    }

    public long RelativeId { get; }
    public string Name { get; }
    public double? SharedCm { get; }
    public double? LargestSegmentCm { get; }
    public long? SegmentCount { get; }
    public string? Relationship { get; }
    public string? Side { get; }
    public string Source { get; }
    public string Status { get; }
    public IBrush SourceBrush { get; }
}
