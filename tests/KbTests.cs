/*
 * Checks Kb's lookups: apps by display name, and services by exact name or trailing-star pattern,
 * with null for unknown or null input.
 */
using Revv;
using Xunit;

public class KbTests
{
    [Fact]
    public void FindApp_knows_a_name_and_nothing_else()
    {
        AppInfo discord = Kb.FindApp("Discord");
        Assert.Equal(Kind.Background, discord.Kind);
        Assert.Equal("Discord", discord.Label);
        Assert.Null(Kb.FindApp("not-a-real-program"));
        Assert.Null(Kb.FindApp(null));
    }

    [Fact]
    public void FindService_matches_exact_names_and_trailing_star_patterns()
    {
        Assert.True(Kb.FindService("diagtrack").StopByDefault);
        Assert.False(Kb.FindService("WSearch").StopByDefault);
        Assert.Equal("Edge updater", Kb.FindService("edgeupdatem").What);
        // Lookup ignores case, since diagtrack finds an entry. Yet a name that only starts with
        // that entry gets null, so an entry without a star matches whole names only.
        Assert.Null(Kb.FindService("DiagTrackExtra"));
    }
}
