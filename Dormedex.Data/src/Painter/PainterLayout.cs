using System;
using System.Collections.Generic;
using System.Linq;

namespace Dormedex.Data.Painter;

// The pure arithmetic behind the chromosome view, kept free of any UI type so it
// is unit-testable.
//
// The two-flank placement (paternal above, maternal below) is the ONLY place the lab side is
// carried as P/M; the "Both sides" computation reads just the two sides internally and never
// duplicates or stores that split.
public static class PainterLayout
{
    // Resolve a lab-colour code to a side. The code's first letter decides; anything
    // unrecognised is PainterSide.Unassigned.
    public static PainterSide SideOf(string? code)
    {
        // Null, empty or whitespace-only codes resolve to Unassigned.
        string c = (code ?? "").Trim();
        if (c.Length == 0) return PainterSide.Unassigned;
        // Only the first character counts, case-insensitively, so "m", "Mat" and "Maternal" all
        // give Maternal.
        return (char.ToUpperInvariant(c[0])) switch
        {
            'M' => PainterSide.Maternal,
            'B' => PainterSide.Both,
            'P' => PainterSide.Paternal,
            _ => PainterSide.Unassigned,
        };
    }

    // Canonical 1-letter code round-trip.
    public static string Code(PainterSide side) => side switch
    {
        PainterSide.Paternal => "P",
        PainterSide.Maternal => "M",
        PainterSide.Both => "B",
        _ => "?",
    };

    // Unit convention. Landmark prefill and hover tooltips display in MEGABASES, and
    // only there. ProDigger .tmap spans are already MEGABASES when imported (the BuildImport
    // conversion divides by a factor of a million), but the migrated data carries
    // Chromosome_Lengths_tmap.int in BASE PAIRS (e.g. chromosome 1 = 213,054,000 bp = 213.054 Mb).
    // The (>= 1000) check detects and converts a single row defensively rather than left to magnitude
    // coincidence. A legitimately null TMapLength stays null at the call site; only a non-null
    // value is normalised here.
    public static double ToMegabases(double position) =>
        Math.Abs(position) >= 1000.0 ? position / 1_000_000.0 : position;

    // Synchronised-chromosomes computation: per-flank interval intersection, merged.
    // "Both" segments are added as they stand, since they already cover both flanks.
    public static IReadOnlyList<(double Start, double End)> BothSides(IEnumerable<PainterSegment> segments)
    {
        var segArr = segments.ToList();
        // A reversed segment (End below Start) is flipped so it still counts, instead of being
        // dropped as zero or negative width by Merge.
        static (double S, double E) Span(PainterSegment s) => s.StartMb <= s.EndMb ? (s.StartMb, s.EndMb) : (s.EndMb, s.StartMb);
        var pat = Merge(segArr.Where(s => s.Side == PainterSide.Paternal).Select(Span));
        var mat = Merge(segArr.Where(s => s.Side == PainterSide.Maternal).Select(Span));
        var overlap = new List<(double, double)>();
        int i = 0, j = 0;
        // Two-pointer sweep over both sorted, merged lists, advancing whichever interval ends
        // first. Example: paternal (0,10),(20,30) and maternal (5,25) give (5,10),(20,25).
        while (i < pat.Count && j < mat.Count)
        {
            double s = Math.Max(pat[i].Item1, mat[j].Item1);
            double e = Math.Min(pat[i].Item2, mat[j].Item2);
            // Intervals that only touch (e equal to s) produce no overlap.
            if (e > s) overlap.Add((s, e));
            if (pat[i].Item2 < mat[j].Item2) i++; else j++;
        }
        // A final Merge folds the Both segments into the overlaps, giving sorted, non-overlapping
        // spans.
        return Merge(overlap.Concat(segArr.Where(s => s.Side == PainterSide.Both).Select(Span)));
    }

    // Greedy interval-graph row assignment for stacking overlap rows within one flank band
    // Reads spans directly; returns a 0-based row index per span, in input order.
    public static int[] StackRows(IReadOnlyList<(double Start, double End)> spans)
    {
        var rows = new int[spans.Count];
        var rowEnds = new List<double>();
        // Visiting spans by Start (ties by End) lets each span take the first free row.
        foreach (int idx in Enumerable.Range(0, spans.Count).OrderBy(i => spans[i].Start).ThenBy(i => spans[i].End))
        {
            var (start, end) = spans[idx];
            // A row is free once its last End is at or before this Start, so touching spans share
            // a row. Example: (0,5),(3,8),(5,9) gives rows 0,1,0.
            int r = rowEnds.FindIndex(e => e <= start);
            if (r < 0) { r = rowEnds.Count; rowEnds.Add(end); } else rowEnds[r] = end;
            rows[idx] = r;
        }
        return rows;
    }

    // Merge overlapping/abutting intervals, dropping degenerate (zero/negative-width) spans.
    private static List<(double Start, double End)> Merge(IEnumerable<(double Start, double End)> spans)
    {
        var acc = new List<(double Start, double End)>();
        // Sorting by Start is what lets each span be compared only against the last accumulated
        // interval.
        foreach (var (s, e) in spans.Where(s => s.End > s.Start).OrderBy(s => s.Start))
        {
            // The <= joins abutting spans as well: (0,5),(5,8) becomes (0,8).
            if (acc.Count > 0 && s <= acc[^1].End) acc[^1] = (acc[^1].Start, Math.Max(acc[^1].End, e));
            else acc.Add((s, e));
        }
        return acc;
    }
}

// One profile (an analysis) — a distribution over chromosomes. The chromosomes themselves are
// carried by their PainterSegment rows, keyed off the profile id.
public sealed record PainterProfile(long ProfileId, string Name, int SegmentCount);
