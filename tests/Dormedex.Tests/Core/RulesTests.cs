/*
 * Tests of the rule helpers: cM relationship bands, the clock's time stamp, false-positive region
 * exclusion, segment overlap geometry, common-ancestor matching, Ahnentafel numbering, surname
 * cleanup, family group naming and colour parsing. Each test calls static helpers directly, mostly
 * with values just inside or just outside a band, tolerance or format, so the asserts pin down
 * where each boundary lies.
 */
using Dormedex.Core.Ancestry;
using Dormedex.Core.Dna;
using Dormedex.Core.Reference;

namespace Dormedex.Tests.Core;

public class RulesTests
{
    /// <summary>
    /// Each pair of neighbouring cases brackets a boundary: 17.9 is Distant Cousin while 18 is 4th
    /// Cousin, and 1138.9 is 1st Cousin while 1139 is Close Family, so each band includes its lower
    /// bound. 0 gives an empty string.
    /// </summary>
    [Theory]
    [InlineData(0, "")]
    [InlineData(17.9, "Distant Cousin")]
    [InlineData(18, "4th Cousin")]
    [InlineData(143.9, "3rd Cousin")]
    [InlineData(417, "2nd Cousin")]
    [InlineData(1138.9, "1st Cousin")]
    [InlineData(1139, "Close Family")]
    public void Relationship_estimate_bands(double cm, string expected) =>
        Assert.Equal(expected, RelationshipEstimator.Estimate(cm));

    [Fact]
    public void Transaction_stamp_keeps_its_fixed_format_under_a_non_gregorian_culture()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Thai culture uses the Buddhist calendar by default, so a culture-dependent date format
        // would print a year that differs from the Gregorian one.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
        // The finally block restores the previous culture, so the change cannot leak into other
        // tests on the same thread.
        try
        {
            Dormedex.Core.IDormedexClock clock = new Dormedex.Core.SystemClock();
            // DateTime.Year is always Gregorian, so the pattern demands a Gregorian year in a
            // fixed yyyy-MM-dd HH:mm:ss layout.
            Assert.Matches($@"^{DateTime.Now.Year}-\d\d-\d\d \d\d:\d\d:\d\d$", clock.Stamp());
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void False_positive_filter_excludes_overlaps_on_the_same_chromosome_only()
    {
        // The default regions are copied into FalsePositiveRegion values, the type IsExcluded
        // takes.
        var regions = FalsePositiveDefaults.Regions
            .Select(r => new FalsePositiveRegion(r.Chr, r.Start, r.End)).ToList();

        Assert.True(FalsePositiveFilter.IsExcluded(22, 16_000_000, 17_000_000, regions));
        Assert.True(FalsePositiveFilter.IsExcluded(3, 80_000_000, 89_392_096, regions)); // touching counts
        // The two chromosome 3 ends differ by a single base, so the boundary is inclusive.
        Assert.False(FalsePositiveFilter.IsExcluded(3, 80_000_000, 89_392_095, regions));
        Assert.False(FalsePositiveFilter.IsExcluded(23, 0, 200_000_000, regions)); // no X regions
        // An empty region list excludes nothing.
        Assert.False(FalsePositiveFilter.IsExcluded(22, 16_000_000, 17_000_000, new List<FalsePositiveRegion>()));
    }

    [Fact]
    public void Segment_overlap_applies_slack_except_for_containment()
    {
        // 10 Mbp shared (20 to 30 Mbp) passes the slack.
        Assert.True(SegmentGeometry.Overlaps(10e6, 30e6, 20e6, 40e6));
        // Only 3 Mbp shared (17 to 20 Mbp), which falls inside the slack, so this is not an
        // overlap.
        Assert.False(SegmentGeometry.Overlaps(10e6, 20e6, 17e6, 30e6));
        // Only 2 Mbp is shared, but the first segment lies wholly inside the second, and
        // containment is exempt from the slack.
        Assert.True(SegmentGeometry.Overlaps(12e6, 14e6, 10e6, 30e6));
        // Triangulates rejects the same contained pair, so it does not take the containment
        // exemption.
        Assert.False(SegmentGeometry.Triangulates(10e6, 30e6, 12e6, 14e6));
        // Shared length is the earliest end minus the latest start: 20e6 − 17e6 = 3e6.
        Assert.Equal(3e6, SegmentGeometry.SharedLength(10e6, 20e6, 17e6, 30e6));
        // Disjoint segments give 0 rather than a negative length.
        Assert.Equal(0, SegmentGeometry.SharedLength(10e6, 20e6, 25e6, 30e6));
    }

    [Fact]
    public void Common_ancestors_match_surname_year_and_place()
    {
        // Profile 4 and profile 5 are both Smiths, a year apart, and only 4 has a place that
        // agrees with match 8.
        var profile = new List<AncestorEntry>
        {
            new(4, "Smith", "John Smith", 1850, "Uppsala, Sweden", null, null),
            new(5, "Smith", "Jon Smith", 1851, "Lund", null, null),
            new(6, "Unknown", "X", 1850, null, null, null),
        };
        var match = new List<AncestorEntry>
        {
            new(8, "SMITH", "J Smith", 1852, "Uppsala", null, null),   // 4 (place) beats 5 (year)
            new(9, "Smith", "J Smith", 1849, null, null, null),        // closest is 4 again, already used
            new(10, "Smith", "J Smith", 1860, null, null, null),       // outside the tolerance
            new(11, "Unknown", "X", 1850, null, null, null),
        };

        var shared = CommonAncestorFinder.Find(profile, match);

        var one = Assert.Single(shared);
        // Generations here are 2 for seq 4 and 3 for seq 8, one less than
        // AhnentafelMath.Generation gives for the same numbers.
        Assert.Equal((4L, 8L, 2, 3), (one.ProfileSeq, one.MatchSeq, one.ProfileGeneration, one.MatchGeneration));
        // PlaceKey keeps only the text before the first comma, trims it, lower-cases it, and drops
        // the hyphen and the digit.
        Assert.Equal("uppsala", CommonAncestorFinder.PlaceKey(" Upp-sala 1, Sweden"));
    }

    [Fact]
    public void Ahnentafel_math_numbers_parents_generations_and_sides()
    {
        // For 13 the father is 2 × 13 = 26, the mother 2 × 13 + 1 = 27 and the child 13 / 2 = 6 in
        // integer division.
        Assert.Equal((26L, 27L, 6L), (AhnentafelMath.FatherSeq(13), AhnentafelMath.MotherSeq(13), AhnentafelMath.ChildSeq(13)));
        // Generation g holds numbers 2^(g−1) to 2^g − 1, so 13 (in 8 to 15) is generation 4.
        Assert.Equal(new[] { 1, 2, 2, 4 }, new long[] { 1, 2, 3, 13 }.Select(AhnentafelMath.Generation));
        // 13 minus the generation's first number, 8, gives 5, a position counted from 0.
        Assert.Equal(5, AhnentafelMath.PositionInGeneration(13));
        Assert.Equal(new long[] { 13, 6, 3, 1 }, AhnentafelMath.LineOfAscent(13));
        // 13 descends through 6 to 3, the mother, so it is maternal; 9 descends through 4 to 2,
        // the father, so it is paternal.
        Assert.Equal(AhnentafelMath.Side.Maternal, AhnentafelMath.SideOf(13));
        Assert.Equal(AhnentafelMath.Side.Paternal, AhnentafelMath.SideOf(9));
        Assert.Equal("B", AhnentafelMath.SideCode(1));
        // 0 yields generation 0 instead of throwing.
        Assert.Equal(0, AhnentafelMath.Generation(0));
    }

    [Fact]
    public void Surnames_are_fixed_then_aliased()
    {
        // The apostrophe and the "-UNKNOWN" suffix are dropped, the surrounding spaces trimmed,
        // and the case reset to a capital followed by lower case.
        Assert.Equal("Obrien", SurnameNormalizer.FixSurname(" o'brien-UNKNOWN "));
        // "(private)" is dropped, the double space collapses, and each word gets a capital.
        Assert.Equal("Van Der Berg", SurnameNormalizer.FixSurname("van  der berg (private)"));
        // Letters outside ASCII are kept and cased like any other letter.
        Assert.Equal("Åström", SurnameNormalizer.FixSurname("ÅSTRÖM"));
        // The surname is cleaned first ("anderson" becomes "Anderson"), and only then is it looked
        // up in the alias table.
        Assert.Equal("Andersson", SurnameNormalizer.ToStdSurname("anderson",
            new Dictionary<string, string> { ["Anderson"] = "Andersson" }));
        // The hyphen goes and the spaces around it collapse to one.
        Assert.Equal("Nilsdotter Ka", SurnameNormalizer.KeepLettersAndSpaces("Nilsdotter - Ka"));
    }

    [Fact]
    public void Family_groups_are_named_from_both_parents()
    {
        // Names are keyed by child number and built as "father's surname-mother's surname".
        var names = FamilyGroupAssignment.ComputeGroupNames(new[]
        {
            new AhnentafelSurnameEntry(1, "Smith", "Me"),
            new AhnentafelSurnameEntry(2, "Smith", "Father"),
            new AhnentafelSurnameEntry(3, "Unknown", "Anna Maria"),
            new AhnentafelSurnameEntry(7, "Berg", "Grandma"),
        });

        // The mother's surname is "Unknown", so her given name "Anna Maria" stands in its place.
        Assert.Equal("Smith-Anna Maria", names[1]);
        // Neither parent of 2 (numbers 4 and 5) is listed, so the name is empty.
        Assert.Equal("", names[2]);
        // Father 6 is missing and shows as "Unknown", while mother 7 gives "Berg".
        Assert.Equal("Unknown-Berg", names[3]);
        // With the flag false, the mother's single given name "M" is not used, and her surname
        // stays "Unknown".
        Assert.Equal("Smith-Unknown", FamilyGroupAssignment.ComputeGroupNames(new[]
        {
            new AhnentafelSurnameEntry(1, "Smith", "Me"),
            new AhnentafelSurnameEntry(2, "Smith", "F"), new AhnentafelSurnameEntry(3, "Unknown", "M"),
        }, assumeSingleNameIsSurname: false)[1]);
    }

    [Fact]
    public void Colors_parse_hex_and_decimal_forms()
    {
        // The leading FF of the eight-digit &H form is dropped in the #RRGGBB output.
        Assert.Equal("#1E90FF", DormedexColor.TryParse("&HFF1E90FF")!.Value.ToHex());
        // The prefix is matched case-insensitively and the surrounding spaces are trimmed.
        Assert.Equal("#1E90FF", DormedexColor.TryParse(" &h1e90ff ")!.Value.ToHex());
        // Decimal 16711680 is 0xFF0000, which prints as #FF0000.
        Assert.Equal("#FF0000", DormedexColor.TryParse("16711680")!.Value.ToHex());
        // A bare prefix, a colour name and blank text each give null.
        Assert.Null(DormedexColor.TryParse("&h"));
        Assert.Null(DormedexColor.TryParse("red"));
        Assert.Null(DormedexColor.TryParse(" "));
    }
}
