/*
 * Checks pure settings helpers: daily usage counters that drop old days, the escaped stored form
 * of delimiter characters, and folder-based masking of snippets.
 */
namespace Dravifen.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void Usage_is_counted_per_day_and_old_days_drop_off()
    {
        var day = new DateOnly(2024, 1, 10);
        var empty = new UsageStats();

        // Saved keystrokes are the inserted length minus the typed length, and never less than
        // zero: 20 - 3 = 17, while 4 - 10 adds 0, so the day shows 17.
        var stats = empty.Record(day, typedLength: 3, insertedLength: 20).Record(day, typedLength: 10, insertedLength: 4);

        Assert.Equal(new DayStats(day, 2, 17), stats.For(day));
        Assert.Equal(new DayStats(day.AddDays(1), 0, 0), stats.For(day.AddDays(1)));
        Assert.Empty(empty.Days);

        // Recording DaysKept days later drops the first day from Days, but the totals keep
        // counting: 3 expansions, and 17 + 4 = 21 saved.
        var later = stats.Record(day.AddDays(UsageStats.DaysKept), 1, 5);
        Assert.Equal([new DayStats(day.AddDays(UsageStats.DaysKept), 1, 4)], later.Days);
        Assert.Equal((3, 21L), (later.TotalExpansions, later.TotalKeystrokesSaved));
    }

    [Fact]
    public void Delimiters_round_trip_through_their_stored_form()
    {
        var escaped = Settings.EscapeDelimiters(Settings.DefaultDelimiters);

        Assert.EndsWith(@"' \t\n", escaped);
        Assert.Equal(Settings.DefaultDelimiters, Settings.UnescapeDelimiters(escaped));
        // A repeated character is kept once and a trailing lone backslash is dropped, so a,a\t\\x\
        // gives a, comma, tab, backslash, x.
        Assert.Equal("a,\t\\x", Settings.UnescapeDelimiters(@"a,a\t\\x\"));
    }

    [Fact]
    public void Snippets_in_folders_naming_the_mask_text_are_masked()
    {
        var snippet = new Snippet(["pw"], "secret", "", CaseMode.Adapt, TriggerFlags.Default, "Work/Private", null, null);

        // The folder path is matched without regard to case, and an empty setting masks nothing.
        Assert.True(new Settings { MaskFoldersContaining = "private" }.IsMasked(snippet));
        Assert.False(new Settings { MaskFoldersContaining = "home" }.IsMasked(snippet));
        Assert.False(new Settings().IsMasked(snippet));
    }
}
