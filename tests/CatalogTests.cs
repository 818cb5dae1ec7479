/*
 * Checks the plug-in's piece catalogue parser. Each line has the form
 * prefab|name|station|costs|drops, where costs and drops are Item:Amount lists. Parse returns the
 * accepted entries and adds one message to the error list for each rejected line. CostCoversDrops
 * compares an entry's cost with what it drops. The tests cover the built-in text, malformed input,
 * duplicate prefabs and that cost-versus-drop rule.
 */
using System.Collections.Generic;
using System.Linq;
using DvergrBuild.Core;
using Xunit;

public class CatalogTests
{
    [Fact]
    public void Default_gives_82_entries_whose_costs_cover_their_drops()
    {
        var errors = new List<string>();
        var entries = Catalog.Parse(Catalog.Default, errors);
        Assert.Empty(errors);
        Assert.Equal(82, entries.Count);
        Assert.All(entries, e => Assert.True(Catalog.CostCoversDrops(e), e.Prefab));
    }

    [Fact]
    public void Parse_skips_blank_and_comment_lines_and_reports_each_bad_line()
    {
        var errors = new List<string>();
        // Three lines are skipped without error: the empty line, the whitespace-only line and the
        // "#" line. Seven lines fail: too few fields, a blank name, an unknown station letter, a
        // cost without an amount, a cost list with no items, a non-numeric drop and a zero amount.
        // The last line is accepted even with padding, a trailing "\r" and a sixth field.
        var entries = Catalog.Parse(string.Join("\n",
            "", "   ", "# comment|Имя|F|Wood:1",
            "too_few|Имя|F",
            "no_name| |F|Wood:1",
            "bad_station|Имя|X|Wood:1",
            "bad_cost|Имя|F|Wood",
            "no_cost|Имя|F|,",
            "bad_drop|Имя|F|Wood:1|Stone:x",
            "zero|Имя|S|Wood:0",
            " stone_wall | Каменная стена |S|Stone:2, Wood:1|Stone:1|extra\r"), errors);

        var e = Assert.Single(entries);
        Assert.Equal(7, errors.Count);
        Assert.Equal(("stone_wall", "Каменная стена", Station.Stonecutter), (e.Prefab, e.Name, e.Station));
        Assert.Equal(new[] { ("Stone", 2), ("Wood", 1) }, e.Costs.Select(c => (c.Item, c.Amount)));
        Assert.Equal(new[] { ("Stone", 1) }, e.Drops.Select(d => (d.Item, d.Amount)));
    }

    [Fact]
    public void Parse_keeps_the_first_valid_line_of_a_prefab()
    {
        var errors = new List<string>();
        // The broken first "wall" line is only an error, so the next "wall" line is kept. The
        // third line gives the second error. "Wall" differs in case and counts as a different
        // prefab.
        var entries = Catalog.Parse("wall|Сломанная|F|Wood:x\nwall|Первая|F|Wood:1\nwall|Вторая|S|Stone:1\nWall|Другая|S|Stone:1", errors);
        Assert.Equal(new[] { ("wall", "Первая"), ("Wall", "Другая") }, entries.Select(e => (e.Prefab, e.Name)));
        Assert.Equal(2, errors.Count);
        Assert.Equal("префаб wall повторяется", errors[1]);
    }

    [Fact]
    public void Cost_must_be_worth_at_least_the_drops()
    {
        Entry Of(string line) => Catalog.Parse(line, new List<string>()).Single();
        // Wood:4 does not cover a drop of Iron:1, yet Iron:1 plus Wood:4 covers Chain:1 plus
        // Stone:4.
        Assert.False(Catalog.CostCoversDrops(Of("a|А|F|Wood:4|Iron:1")));
        Assert.True(Catalog.CostCoversDrops(Of("b|Б|F|Iron:1,Wood:4|Chain:1,Stone:4")));
    }
}
