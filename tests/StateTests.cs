/*
 * Exercises AppState loading and saving in a private temp folder named by REVV_DATA_DIR, which the
 * constructor sets before each test and Dispose clears. The tests cover defaults when no file
 * exists, the .bak copy kept across saves, falling back from a corrupt state.json, and ClearBoost
 * resetting only what a boost recorded.
 */
using System;
using System.IO;
using Revv;
using Xunit;

public class StateTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "revv-state-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Set before any Load, since the assertions expect state.json and its backup to land in this
    /// folder.
    /// </summary>
    public StateTests() { Environment.SetEnvironmentVariable("REVV_DATA_DIR", folder); }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("REVV_DATA_DIR", null);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [Fact]
    public void Saves_twice_and_keeps_the_previous_copy()
    {
        AppState state = AppState.Load();
        Assert.Equal("Auto-detect", state.StreamBroadcaster);
        state.Choices["discord"] = true;
        Assert.True(state.Save());
        state.StreamBroadcaster = "Meld Studio";
        // After this second save, a state.json.bak exists next to state.json.
        Assert.True(state.Save());

        Assert.True(File.Exists(Path.Combine(folder, "state.json.bak")));
        AppState loaded = AppState.Load();
        Assert.True(loaded.Choices["discord"]);
        Assert.Equal("Meld Studio", loaded.StreamBroadcaster);
    }

    [Fact]
    public void A_corrupt_file_falls_back_to_the_backup()
    {
        AppState state = AppState.Load();
        state.QuickStartSeen = true;
        // Two saves make sure a backup exists. The corrupt text then replaces only state.json, and
        // Load recovers QuickStartSeen from the .bak copy.
        state.Save();
        state.Save();
        File.WriteAllText(Path.Combine(folder, "state.json"), "{ not json");

        Assert.True(AppState.Load().QuickStartSeen);
    }

    [Fact]
    public void ClearBoost_forgets_what_boost_did_but_not_the_choices()
    {
        AppState state = AppState.Load();
        state.ClosedApps.Add(new ClosedApp { Label = "Steam", Path = @"C:\Steam\steam.exe" });
        state.StoppedServices.Add("WSearch");
        state.BoostedAt = DateTime.UtcNow;
        state.ClosedBytes = 1000;
        state.ClosedCount = 1;
        state.Choices["steam"] = true;

        state.ClearBoost();

        Assert.Empty(state.ClosedApps);
        Assert.Empty(state.StoppedServices);
        Assert.Null(state.BoostedAt);
        Assert.Equal(0, state.ClosedBytes + state.ClosedCount);
        // Choices, set in the same setup, survive ClearBoost.
        Assert.True(state.Choices["steam"]);
    }
}
