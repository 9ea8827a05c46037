/*
 * Pins the level curve and titles at fixed points: XP needed at levels 1 and 5, and titles for
 * levels 0, 11 and 27.
 */
using Xunit;

namespace BrariDex.Tests;

public class LevelsTests
{
    [Fact]
    public void CurveAndTitlesFollowTheLevel()
    {
        Assert.Equal(100, Levels.Need(1));
        Assert.Equal(180, Levels.Need(5));
        Assert.Equal("Assistant to the Regional Scrap Manager", Levels.Title(11));
        Assert.Equal("Senior Vice President of Expendability", Levels.Title(27));
        Assert.Equal("Probationary Intern", Levels.Title(0));
    }
}
