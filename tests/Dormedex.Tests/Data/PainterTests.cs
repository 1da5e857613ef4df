/*
 * Exercises the segment painter against the KitDb fixture. The repository reads one profile's
 * segments and writes painter sides and groups back, and PainterLayout turns side labels and
 * intervals into overlap ranges and stacked rows.
 */
using Dormedex.Data.Painter;
using Xunit;

namespace Dormedex.Tests.Data;

public class PainterTests
{
    [Fact]
    public async Task Painter_reads_a_profiles_segments_and_writes_sides_and_groups_back()
    {
        await using var k = await KitDb.CreateAsync();
        var painter = new SegmentPainterRepository(k.Db);

        var profile = Assert.Single(await painter.GetProfilesAsync());
        Assert.Equal((k.ProfileId, "Olive Owner", 4), (profile.ProfileId, profile.Name, profile.SegmentCount));
        var segments = await painter.GetSegmentsAsync(k.ProfileId);
        Assert.Equal(["Ann Smith", "Bob Smith", "Ann Smith", "Cy Other"], segments.Select(s => s.Name).ToArray());
        // The kit marks Ann and Bob as Paternal matches, yet every painter side starts Unassigned.
        Assert.All(segments, s => Assert.Equal(PainterSide.Unassigned, s.Side));

        var chr1 = segments.Where(s => s.Chr == 1).Select(s => s.Key).ToList();
        Assert.Equal(1, await painter.SetSideAsync(k.ProfileId, [chr1[0]], PainterSide.Paternal));
        // The name " G1 " is trimmed, since the next call finds both segments under "G1"; that
        // group side then overrides the Paternal set on one of them.
        Assert.Equal(2, await painter.MoveToGroupAsync(k.ProfileId, chr1, " G1 "));
        Assert.Equal(2, await painter.SetGroupSideAsync(k.ProfileId, "G1", PainterSide.Maternal));
        // Merging a group into itself changes nothing and returns 0.
        Assert.Equal(0, await painter.MergeGroupsAsync(k.ProfileId, "G1", "G1"));
        Assert.Equal(2, await painter.MergeGroupsAsync(k.ProfileId, "G1", "G2"));

        var after = await painter.GetSegmentsAsync(k.ProfileId);
        Assert.Equal([("G2", PainterSide.Maternal), ("G2", PainterSide.Maternal), ("", PainterSide.Unassigned), ("", PainterSide.Unassigned)],
            after.Select(s => (s.GroupName, s.Side)).ToArray());
    }

    [Fact]
    public void Layout_overlaps_the_two_flanks_adds_both_and_stacks_rows()
    {
        static PainterSegment Seg(double start, double end, string side) =>
            new(0, 0, "", "", null, 1, start, end, null, side, null, false);

        // "P" and "Pat" count as paternal, "m" as maternal and "B" as both. The reversed 25 to 5
        // becomes 5 to 25, which overlaps 0 to 10 at 5 to 10 and 20 to 30 at 20 to 25, and the B
        // segment is added whole.
        var both = PainterLayout.BothSides([Seg(0, 10, "P"), Seg(20, 30, "Pat"), Seg(25, 5, "m"), Seg(40, 45, "B")]);
        Assert.Equal([(5d, 10d), (20d, 25d), (40d, 45d)], both.ToArray());
        // (3, 8) overlaps (0, 5) and moves to row 1; (5, 9) starts exactly where row 0 ends and
        // reuses it, so touching ends do not count as overlap.
        Assert.Equal([0, 1, 0], PainterLayout.StackRows([(0, 5), (3, 8), (5, 9)]));
        Assert.Equal(PainterSide.Unassigned, PainterLayout.SideOf(" x"));
        Assert.Equal(12.5, PainterLayout.ToMegabases(12_500_000));
    }
}
