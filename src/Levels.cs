/*
 * Turns a career level into the XP needed to reach the next level and into a title.
 */
namespace BrariDex;

/// <summary>Level curve and titles.</summary>
internal static class Levels
{
    /// <summary>
    /// Kept in ascending order of From, which Title depends on; levels in a gap keep the title
    /// before it, so level 11 is still "Assistant to the Regional Scrap Manager".
    /// </summary>
    private static readonly (int From, string Title)[] Titles =
    {
        (1, "Probationary Intern"),
        (2, "Junior Scrap Retrieval Associate"),
        (3, "Scrap Retrieval Associate"),
        (4, "Senior Scrap Retrieval Associate"),
        (5, "Hazard Exposure Technician"),
        (6, "Junior Asset Recovery Specialist"),
        (7, "Asset Recovery Specialist"),
        (8, "Senior Asset Recovery Specialist"),
        (9, "Team Lead, Disposable Labor"),
        (10, "Assistant to the Regional Scrap Manager"),
        (12, "Regional Scrap Manager"),
        (14, "Senior Regional Scrap Manager"),
        (16, "Director of Expendable Resources"),
        (18, "Senior Director of Expendable Resources"),
        (20, "Vice President of Expendability"),
        (25, "Senior Vice President of Expendability"),
        (30, "Executive Vice President of Acceptable Losses"),
        (40, "Chief Expendability Officer"),
        (50, "Member of the Board"),
        (60, "The Company's Favorite Employee"),
    };

    /// <summary>XP to go from this level to the next. Level 1 needs 100; every level after costs 20 more.</summary>
    internal static int Need(int level)
    {
        // Example: level 5 needs 100 + 20 × 4 = 180 XP.
        return 100 + 20 * (level - 1);
    }

    /// <summary>
    /// Takes the last entry whose From is at or below the level, so level 27 gets "Senior Vice
    /// President of Expendability", and any level below 1 gets the first title.
    /// </summary>
    internal static string Title(int level)
    {
        string title = Titles[0].Title;
        foreach ((int from, string t) in Titles)
        {
            if (level >= from) title = t;
        }
        return title;
    }
}
