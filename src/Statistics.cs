using System.Text.Json.Serialization;

namespace Dravifen.Core;

/// <summary>Usage of one calendar day, in the dravifen client's local time.</summary>
/// <param name="Date">Local date the usage happened on.</param>
/// <param name="Expansions">Snippets expanded on that day.</param>
/// <param name="KeystrokesSaved">Characters the snippet produced minus those typed to trigger it.</param>
public sealed record DayStats(DateOnly Date, int Expansions, int KeystrokesSaved);

/// <summary>The local run's usage statistics — how often snippets are expanded and how many keystrokes
/// each one saves.</summary>
/// <remarks>
/// Only whole-day totals are kept. The history is capped at <see cref="DaysKept"/> days so it never
/// grows without bound.
/// </remarks>
public sealed record UsageStats
{
    /// <summary>How many days of history are kept.</summary>
    public const int DaysKept = 90;

    /// <summary>Per-day totals, oldest first. At most <see cref="DaysKept"/> entries.</summary>
    public List<DayStats> Days { get; init; } = [];

    /// <summary>Expansions ever recorded. Never reset.</summary>
    public int TotalExpansions { get; init; }

    /// <summary>Characters ever saved. Never reset.</summary>
    public long TotalKeystrokesSaved { get; init; }

    /// <summary>Records one expansion: <paramref name="typedLength"/> characters typed were replaced by
    /// <paramref name="insertedLength"/> characters.</summary>
    /// <remarks>
    /// Typing that expands into <em>fewer</em> characters than it replaced (a snippet that shortens a
    /// longer phrase) saves nothing; it still counts as an expansion but adds zero keystrokes saved
    /// rather than a negative number.
    /// </remarks>
    public UsageStats Record(DateOnly day, int typedLength, int insertedLength)
    {
        // A snippet of 2 typed characters expanding to 30 saves 28; typing 10 that become 4 saves
        // 0, not -6.
        int saved = Math.Max(0, insertedLength - typedLength);

        // Copy before any in-place modification: the record shares its list reference when cloned with
        // `with`, and that source object must not be disturbed.
        var days = Days.Where(d => d.Date > day.AddDays(-DaysKept)).ToList();
        // At most one entry per date exists, because a repeat day is merged here instead of
        // appended.
        int at = days.FindIndex(d => d.Date == day);
        // A day older than every kept entry is appended at the end, so the list is oldest first
        // only while calls arrive in date order.
        if (at >= 0)
            days[at] = days[at] with
            {
                Expansions = days[at].Expansions + 1,
                KeystrokesSaved = days[at].KeystrokesSaved + saved,
            };
        else
            days.Add(new DayStats(day, 1, saved));

        // The totals grow even when the filter above drops old days, so they can exceed the sum of
        // Days.
        return this with
        {
            Days = days,
            TotalExpansions = TotalExpansions + 1,
            TotalKeystrokesSaved = TotalKeystrokesSaved + saved,
        };
    }

    /// <summary>Usage on <paramref name="day"/>, or an empty day if there is none.</summary>
    public DayStats For(DateOnly day) => Days.FirstOrDefault(d => d.Date == day) ?? new DayStats(day, 0, 0);
}
