namespace BrariDex;

/// <summary>XP needed to reach each level, and the career ladder's titles.</summary>
internal static class Levels
{
    /// <summary>
    /// Level 1 needs 100 XP and each level needs 20 more: level 5 needs 180, level 10 needs 280.
    /// </summary>
    internal static int Need(int level) => 100 + 20 * (level - 1);

    /// <summary>
    /// The career ladder: each title with the level it starts at.
    /// </summary>
    private static readonly (int, string)[] Titles =
    {
        (1, "Probationary Intern"), (2, "Junior Scrap Retrieval Associate"), (3, "Scrap Retrieval Associate"),
        (4, "Senior Scrap Retrieval Associate"), (5, "Hazard Exposure Technician"),
        (6, "Junior Asset Recovery Specialist"), (7, "Asset Recovery Specialist"),
        (8, "Senior Asset Recovery Specialist"), (9, "Team Lead, Disposable Labor"),
        (10, "Assistant to the Regional Scrap Manager"), (12, "Regional Scrap Manager"),
        (14, "Senior Regional Scrap Manager"), (16, "Director of Expendable Resources"),
        (18, "Senior Director of Expendable Resources"), (20, "Vice President of Expendability"),
        (25, "Senior Vice President of Expendability"), (30, "Executive Vice President of Acceptable Losses"),
        (40, "Chief Expendability Officer"), (50, "Member of the Board"),
        (60, "The Company's Favorite Employee"),
    };

    /// <summary>The title a level has in the career ladder.</summary>
    internal static string Title(int level)
    {
        // Levels below 1 get the first title.
        string title = Titles[0].Item2;
        // Relies on Titles being in ascending order, since the last start reached wins. Level 11
        // still has the level-10 title, and level 13 the level-12 one.
        foreach (var t in Titles)
            if (level >= t.Item1) title = t.Item2;
        return title;
    }
}
