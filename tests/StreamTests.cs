/*
 * Tests StreamPolicy and StreamItemVM, which decide which running apps a stream session may close.
 * App builds an AppGroup holding one process with the same name and path, and State gives empty
 * stream choices and an empty keep list. Protection comes from built-in rules or from a StreamKeep
 * path, and Selected falls back from a saved choice to Kind.Bloat. As the Targets case shows, a
 * Bloat app is still dropped when it is protected.
 */
using System.Collections.Generic;
using Revv;
using Xunit;

public class StreamTests
{
    static AppGroup App(string name, Kind kind = Kind.Background, string path = null)
    {
        var app = new AppGroup { Key = name, Label = name, Kind = kind, Path = path };
        // The first process copies the group's name and path, so path checks can match on either
        // the group or a process.
        app.Procs.Add(new ProcInfo { Name = name, Path = path });
        return app;
    }

    static AppState State()
    {
        return new AppState { StreamChoices = new Dictionary<string, bool>(), StreamKeep = new List<string>() };
    }

    [Fact]
    public void Built_in_protection_covers_locked_hardware_essentials_and_games()
    {
        AppGroup locked = App("mystery");
        locked.Locked = true;
        Assert.True(StreamPolicy.IsBuiltInProtected(locked));
        Assert.True(StreamPolicy.IsBuiltInProtected(App("razerappengine", Kind.Hardware)));
        // obs64 and VALORANT are protected by name alone, since both have Kind Background here.
        Assert.True(StreamPolicy.IsBuiltInProtected(App("obs64")));
        Assert.True(StreamPolicy.IsBuiltInProtected(App("VALORANT")));
        Assert.False(StreamPolicy.IsBuiltInProtected(App("chrome")));
    }

    [Fact]
    public void StreamKeep_protects_by_identity_or_by_a_process_path()
    {
        AppState state = State();
        AppGroup byIdentity = App("chrome", Kind.Background, @"C:\Apps\Chrome.exe");
        AppGroup byProcess = App("helper", Kind.Background, @"C:\Apps\Helper.exe");
        byProcess.Procs.Add(new ProcInfo { Name = "worker", Path = @"C:\Apps\Worker.exe" });
        // The lower-case entry still matches C:\Apps\Chrome.exe, so paths compare without regard
        // to case. Worker.exe matches a second process rather than the group's own path.
        state.StreamKeep.Add(@"c:\apps\chrome.exe");
        state.StreamKeep.Add(@"C:\Apps\Worker.exe");

        Assert.True(StreamPolicy.IsProtected(byIdentity, state));
        Assert.True(StreamPolicy.IsProtected(byProcess, state));
        Assert.False(StreamPolicy.IsProtected(App("firefox", Kind.Background, @"C:\Apps\Firefox.exe"), state));
    }

    [Fact]
    public void Selected_prefers_a_saved_choice_and_defaults_to_bloat()
    {
        AppState state = State();
        AppGroup bloat = App("widgets", Kind.Bloat);
        AppGroup background = App("spotifyish");
        AppGroup chosen = App("steam");
        state.StreamChoices["steam"] = true;

        Assert.True(StreamPolicy.Selected(bloat, state));
        Assert.False(StreamPolicy.Selected(background, state));
        Assert.True(StreamPolicy.Selected(chosen, state));
        // A saved false overrides the Bloat default.
        state.StreamChoices["widgets"] = false;
        Assert.False(StreamPolicy.Selected(bloat, state));
        // obs64 is Bloat and so selected by default, but built-in protection keeps it out of
        // Targets.
        Assert.Equal(new[] { chosen }, StreamPolicy.Targets(new[] { bloat, background, chosen, App("obs64", Kind.Bloat) }, state));
    }

    [Fact]
    public void Detected_names_each_open_broadcaster_once()
    {
        AppGroup obs = App("obs64");
        // obs64 now has two processes, yet OBS appears once in the result. Streamlabs Desktop is
        // recognised from a process name containing a space.
        obs.Procs.Add(new ProcInfo { Name = "obs64" });
        Assert.Equal(new[] { "OBS Studio / StreamElements", "Streamlabs Desktop" },
            StreamPolicy.Detected(new[] { obs, App("chrome"), App("Streamlabs Desktop") }));
        // Broadcaster takes an executable file name with its extension and returns null for
        // anything that is not a broadcaster.
        Assert.Equal("Meld Studio", StreamPolicy.Broadcaster("MeldStudio.exe"));
        Assert.Null(StreamPolicy.Broadcaster("chrome.exe"));
    }

    [Fact]
    public void Keep_and_close_follow_the_row_rules()
    {
        AppState state = State();
        var item = new StreamItemVM(App("widgets", Kind.Bloat), state);
        Assert.True(item.Close);

        // Keeping a bloat row turns Close off and disables it, and setting Close afterwards has no
        // effect while Keep holds.
        item.Keep = true;
        Assert.False(item.Close);
        Assert.False(item.CanClose);
        item.Close = true;
        Assert.False(item.Close);

        var obs = new StreamItemVM(App("obs64"), state);
        // For a built-in protected app, Keep stays false even when set. The row reports
        // AutoProtected instead, and the Keep box is unavailable.
        obs.Keep = true;
        Assert.True(obs.AutoProtected);
        Assert.False(obs.Keep);
        Assert.False(obs.CanKeep);
    }
}
