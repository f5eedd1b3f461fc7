/*
 * Tests of the grade-import helpers, each calling them directly with data built in the test. They
 * cover header mapping, row validation, CSV reading, HTML cleaning, reading limits and their
 * warnings, comparing stored and incoming limits and comments, the in-house flag, and spreadsheet
 * column letters. Helpers that find faults add messages to a list the caller passes in, and the
 * tests compare that list with the exact expected texts.
 */
using WELSAVAN.TELBETEC_MS.Models;
using WELSAVAN.TELBETEC_MS.Services.Helpers;

namespace WELSAVAN.TELBETEC_MS.Tests;

public class GradeImportHelpersTests
{
    /// <summary>
    /// Each header set gives exactly one error. Headers match ignoring case, so "gradename" repeats
    /// "GradeName", and the second header is reported as column B.
    /// </summary>
    [Theory]
    [InlineData("GradeName|gradename", "Column B: \"gradename\" is repeated")]
    [InlineData("GradeName|Foo", "Column B: unknown column \"Foo\"")]
    [InlineData("GradeName|C_Max", "Element \"C\" has a _Max column but no _Min column")]
    [InlineData("C_Max|C_Min", "Missing required column: GradeName")]
    public void MapColumns_ReportsEachHeaderFault(string headers, string expected)
    {
        var errors = new List<string>();

        GradeImportHelpers.MapColumns(headers.Split('|'), errors);

        Assert.Equal(new[] { expected }, errors);
    }

    [Fact]
    public void MapColumns_MatchesNamesTrimmedAndIgnoringCase()
    {
        var errors = new List<string>();

        // Indexes are zero-based positions in the header array. Comments is found at 0 though it
        // comes before GradeName, and "c _MAX" still maps once trimmed.
        var map = GradeImportHelpers.MapColumns(new[] { "Comments ", " gradename", "c _MAX", "C_min" }, errors);

        Assert.Empty(errors);
        Assert.Equal((1, 0), (map.GradeNameIndex, map.CommentsIndex));
        var element = Assert.Single(map.Elements);
        // The element keeps the header's own case, "c", and its Max column may come before its Min
        // column.
        Assert.Equal(("c", 2, 3), (element.Name, element.MaxIndex, element.MinIndex));
    }

    [Fact]
    public void ValidateRows_ReportsWrongLengthsAndNonNumbers_AcceptingExponentsAndBlanks()
    {
        var headers = new[] { "GradeName", "C_Max", "C_Min" };
        var errors = new List<string>();
        var map = GradeImportHelpers.MapColumns(headers, errors);

        // Row numbers are the list position plus one, so "B" at index 1 is Row 2. Exponent form
        // and empty cells pass, but "1,5" fails, so a comma is not read as a decimal point.
        GradeImportHelpers.ValidateRows(new List<string[]> { new[] { "A", "1.5e-2", "" }, new[] { "B", "1,5", "0" }, new[] { "C", "1" } }, headers.Length, map, errors);

        Assert.Equal(new[] { "Row 2, column B: \"1,5\" is not a number", "Row 3: has 2 columns, the header has 3" }, errors);
    }

    [Fact]
    public async Task ReadCsvRows_KeepsQuotedCommasAndLineBreaks_AndSkipsBlankLines()
    {
        var path = Path.GetTempFileName();
        // The quoted field holds a comma and a line break, the empty line yields no row, and "B,"
        // yields a trailing empty cell.
        await File.WriteAllTextAsync(path, "GradeName,Comments\n\"A\",\"x, y\nz\"\n\nB,\n");

        var rows = await GradeImportHelpers.ReadCsvRowsAsync(path, CancellationToken.None);

        Assert.Equal(new[] { new[] { "GradeName", "Comments" }, new[] { "A", "x, y\nz" }, new[] { "B", "" } }, rows);
    }

    [Fact]
    public void CleanHtml_DropsTagsAndComments_DecodesEntities_AndBreaksLines()
    {
        // The whole HTML comment goes, and a ">" inside a quoted attribute does not end the tag.
        // The decoded "<b>" stays as text, and the paragraph end, `<br>` and raw blank lines
        // collapse into single line breaks.
        var text = "<!-- <b>hidden</b> --><p>A&amp;B</p><br class=\"x\">  x  <span style='a>b'>&lt;b&gt;</span>\n\n<li>y</li>";

        Assert.Equal("A&B\nx <b>\ny", GradeImportHelpers.CleanHtml(text));
    }

    [Fact]
    public void IncomingLimits_DropBlankAndNegativeElements_WarningOnlyOfNegativeAndMinAboveMax()
    {
        var errors = new List<string>();
        var map = GradeImportHelpers.MapColumns(new[] { "GradeName", "C_Max", "C_Min", "Mn_Max", "Mn_Min", "Si_Max", "Si_Min" }, errors);
        // C has a blank Max and is dropped without a warning, Mn has a negative Max (column D) and
        // is dropped with one, and Si is kept though its Min (column G) exceeds its Max.
        var row = new[] { "G", "", "0.1", "-1", "0.5", "0.2", "0.3" };
        var log = new List<string>();

        var limits = GradeImportHelpers.ReadIncomingLimits(row, map);
        GradeImportHelpers.LogLimitWarnings(row, map, 4, "G", log);

        Assert.Equal(new[] { "Si" }, limits.Keys);
        Assert.Equal(new[]
        {
            "Row 4, grade name \"G\" -> Warning: Column D, element \"Mn\" was not imported due to negative value -> element not imported",
            "Row 4, grade name \"G\" -> Warning: Column G, element \"Si\" has Min value (0.3) greater than Max value (0.2)"
        }, log);
    }

    [Fact]
    public void LimitsMatch_RoundsToTheStoredDecimals_AndNeedsTheSameElements()
    {
        // Builds a one-element, case-insensitive limit map whose Max is fixed at 0.2.
        static Dictionary<string, GradeLimit> Limits(string element, float min, int decimals)
            => new(StringComparer.OrdinalIgnoreCase) { [element] = new GradeLimit { MinValue = min, MaxValue = 0.2f, Decimals = decimals } };

        // The second map's Decimals decide the rounding. At 2 decimals 0.125 must come out as
        // 0.12, while the first map's 0 decimals would make the second assertion match too.
        Assert.True(GradeImportHelpers.LimitsMatch(Limits("c", 0.125f, 0), Limits("C", 0.12f, 2)));
        Assert.False(GradeImportHelpers.LimitsMatch(Limits("C", 0.125f, 0), Limits("C", 0.12f, 3)));
        // Equal values under different element names do not match.
        Assert.False(GradeImportHelpers.LimitsMatch(Limits("Mn", 0.12f, 0), Limits("C", 0.12f, 2)));
    }

    /// <summary>
    /// Blank incoming comments match anything, and trailing spaces are ignored but case is not. New
    /// comments against a null stored value do not match.
    /// </summary>
    [Theory]
    [InlineData(" ", "stored", true)]
    [InlineData("stored  ", "stored", true)]
    [InlineData("Stored", "stored", false)]
    [InlineData("new", null, false)]
    public void CommentsMatch_TreatsBlankIncomingAsNoChange(string incoming, string? current, bool expected)
    {
        Assert.Equal(expected, GradeImportHelpers.CommentsMatch(incoming, current));
    }

    [Fact]
    public void IsInHouseGrade_TreatsADatabaseNullFlagAsNotInHouse()
    {
        // `DBNull.Value` is what the in-memory service puts in a row for a NULL column.
        Assert.False(GradeImportHelpers.IsInHouseGrade(new Dictionary<string, object?> { ["IsInHouse"] = DBNull.Value }));
    }

    /// <summary>
    /// Column letters have no zero digit: 26 is Z, 27 = 1×26+1 is AA and 28 = 1×26+2 is AB.
    /// </summary>
    [Theory]
    [InlineData(1, "A")]
    [InlineData(26, "Z")]
    [InlineData(27, "AA")]
    [InlineData(28, "AB")]
    public void GetColumnName_CountsInBijectiveBase26(int column, string expected)
    {
        Assert.Equal(expected, GradeImportHelpers.GetColumnName(column));
    }
}
