/*
 * Tests how CsvExport turns a SessionAuditEntry into shown text: the description and category
 * taken from a dot-separated event name, the detail it shows, duration formatting, the text filter
 * and the CSV writer. Every entry comes from Entry, which fixes the time, technician, machine and
 * address, so a case changes only the name, detail, duration, unattended flag and user. Expected
 * strings are assembled from StringTable pieces, so the assertions check how those pieces are
 * combined rather than any literal wording.
 */
using Admin;
using App.Updates;
using static App.Resources.StringTable;

namespace App.Tests;

public class CsvExportTests
{
    /// <summary>
    /// By default an entry has a user, no detail, no duration and is attended. Named arguments
    /// override only the field a case needs.
    /// </summary>
    static SessionAuditEntry Entry(string name, string? detail = null, int? seconds = null, bool unattended = false, string? user = "anna") =>
        new(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), name, "tom", "PC1", user, "10.0.0.1", seconds, unattended, detail);

    [Fact]
    public void ConnectionEventsAreDescribedFromTheirSegmentsAndKeepTheirOwnCategory()
    {
        // The entry is a three-segment connection name with a detail. The description wraps the
        // user in fixed pieces and ends with text chosen from the last segment, while the detail
        // is hidden, so GetDisplayDetail gives an empty string.
        var entry = Entry($"{GetString57()}.{GetString72()}.{GetString73()}", "hidden");
        Assert.Equal(GetString84() + GetString85() + GetString86() + "anna" + GetString87() + GetString79(), CsvExport.GetEventDescription(entry));
        Assert.Equal(GetString69(), CsvExport.GetEventCategory(entry));
        Assert.Equal("", CsvExport.GetDisplayDetail(entry));
        // A last segment that is not recognised is appended raw, after the piece that follows the
        // user.
        Assert.EndsWith(GetString86() + "anna" + GetString87() + "odd", CsvExport.GetEventDescription(Entry($"{GetString57()}.x.odd")));
        // With only the first segment, the pieces that come from later segments drop out, and the
        // user stays between the fixed pieces.
        Assert.Equal(GetString84() + GetString86() + "anna" + GetString87(), CsvExport.GetEventDescription(Entry(GetString57())));
    }

    [Fact]
    public void RemoteEventsNameTheirActionAndReason()
    {
        // The middle segment of a remote name is ignored, and the next segment picks the action. A
        // reason segment after the action is mapped to text, or appended raw after the common lead
        // when it is unknown ("why"). An unknown action gives back the whole raw name.
        string prefix = GetString88() + ".x.";
        Assert.Equal(GetString134(), CsvExport.GetEventDescription(Entry(prefix + GetString131())));
        Assert.Equal(GetString151() + GetString143(), CsvExport.GetEventDescription(Entry(prefix + GetString133() + "." + GetString136())));
        Assert.Equal(GetString151() + GetString145(), CsvExport.GetEventDescription(Entry(prefix + GetString133() + "." + GetString76())));
        Assert.Equal(GetString151() + "why", CsvExport.GetEventDescription(Entry(prefix + GetString133() + ".why")));
        Assert.Equal(prefix + "other", CsvExport.GetEventDescription(Entry(prefix + "other")));
    }

    [Fact]
    public void AdminEventsUseTheirDetailWhereTheyHaveOne()
    {
        Assert.Equal(GetString110(), CsvExport.GetEventDescription(Entry(GetString70())));
        // The duration is formatted by FormatDuration and embedded between two pieces. The detail
        // case inserts the detail, and the same name without a detail gives a different fixed
        // text.
        Assert.Equal(GetString112() + CsvExport.FormatDuration(90) + GetString113(), CsvExport.GetEventDescription(Entry(GetString71(), seconds: 90)));
        Assert.Equal(GetString115() + "bob" + GetString116(), CsvExport.GetEventDescription(Entry(GetString100(), "bob")));
        Assert.Equal(GetString114(), CsvExport.GetEventDescription(Entry(GetString100())));
        Assert.Equal(GetString125(), CsvExport.GetEventDescription(Entry(GetString99())));
        // A name that starts with the admin prefix but matches no known event is returned
        // unchanged.
        Assert.Equal(GetString89() + "new", CsvExport.GetEventDescription(Entry(GetString89() + "new")));
        // Admin events keep their detail for display, while the connection event above hides its
        // detail.
        Assert.Equal("kept", CsvExport.GetDisplayDetail(Entry(GetString71(), "kept")));
    }

    [Fact]
    public void BaseEventsIgnoreTheSuffixAndFallBackToTheRawName()
    {
        // The suffixed, unattended entry and the plain entry map to different fixed texts. A
        // duration is appended after a lead, and without seconds a separate text is used.
        Assert.Equal(GetString95(), CsvExport.GetEventDescription(Entry(GetString91() + GetString90(), unattended: true)));
        Assert.Equal(GetString94(), CsvExport.GetEventDescription(Entry(GetString91())));
        Assert.Equal(GetString98() + CsvExport.FormatDuration(5), CsvExport.GetEventDescription(Entry(GetString93(), seconds: 5)));
        Assert.Equal(GetString97(), CsvExport.GetEventDescription(Entry(GetString93())));
        // A suffix on an unknown base name does not help: the raw name comes back.
        Assert.Equal("x" + GetString90(), CsvExport.GetEventDescription(Entry("x" + GetString90())));
        // A name matching no known prefix gets the default category, and the GetString62 prefix
        // gets its own category.
        Assert.Equal(GetString65(), CsvExport.GetEventCategory(Entry("x")));
        Assert.Equal(GetString68(), CsvExport.GetEventCategory(Entry(GetString62() + "y")));
    }

    [Fact]
    public void DurationsShowSecondsMinutesOrHours()
    {
        // 59 shows seconds only. 125 = 2·60 + 5 shows minutes and seconds. 3725 = 3600 + 2·60 + 5
        // shows hours and minutes, and the 5 seconds are dropped.
        Assert.Equal("59" + GetString155(), CsvExport.FormatDuration(59));
        Assert.Equal("2" + GetString154() + "5" + GetString155(), CsvExport.FormatDuration(125));
        Assert.Equal("1" + GetString152() + "2" + GetString153(), CsvExport.FormatDuration(3725));
    }

    [Fact]
    public void FilterNeedsTheCategoryAndEveryTermInTheShownText()
    {
        var entry = Entry(GetString62() + "z", "Printer jam");
        // A blank filter matches every entry.
        Assert.True(CsvExport.MatchesFilter(entry, "  "));
        // Terms are split on whitespace and match case-insensitively against the machine and the
        // detail. When a category is given it must also match, as the next line shows.
        Assert.True(CsvExport.MatchesFilter(entry, " printer  PC1 ", GetString68()));
        Assert.False(CsvExport.MatchesFilter(entry, "printer", GetString69()));
        // Every term must be found, so one unmatched term rejects the entry.
        Assert.False(CsvExport.MatchesFilter(entry, "printer nobody"));
        // The filter searches the shown description, not only the raw name.
        Assert.True(CsvExport.MatchesFilter(Entry(GetString70()), GetString110()));
    }

    [Fact]
    public void CsvHasOneHeaderAndEscapedRows()
    {
        // The first row tests quoting: quotes and CRLF in the detail, a duration, the unattended
        // flag and a user beginning with '='. The second row has no user and a negative duration.
        string csv = CsvExport.BuildCsv([Entry(GetString62() + "q", "say \"hi\"\r\nnow", 12, true, user: "=cmd"), Entry(GetString57() + ".a.b", seconds: -1)]);
        string[] rows = csv.Split(GetString161());
        Assert.StartsWith(GetString156() + GetString157(), csv);
        // The header, the two rows and the empty piece after the final separator make 4.
        Assert.Equal(4, rows.Length);
        // Every field is quoted and inner quotes are doubled. CR and LF each become a space, and
        // the time uses the round-trip format. A user beginning with '=' gets the GetString163
        // prefix in front.
        Assert.Equal(
            "\"2026-01-02T03:04:05.0000000Z\",\"" + GetString62() + "q\",\"tom\",\"say \"\"hi\"\"  now\",\"PC1\",\"" + GetString163() + "=cmd\",\"10.0.0.1\",\"12\",\""
                + GetString160() + "\",\"" + GetString166() + "\"",
            rows[1]);
        // A null user gives an empty field. "-1" also gets the GetString163 prefix.
        Assert.EndsWith(",\"PC1\",\"\",\"10.0.0.1\",\"" + GetString163() + "-1\",\"" + GetString159() + "\",\"" + GetString168() + "\"", rows[2]);
        // A name with no display mapping is returned as given.
        Assert.Equal("unknown", CsvExport.LookupDisplayName("unknown"));
    }
}
