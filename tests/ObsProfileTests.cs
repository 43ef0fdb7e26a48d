/*
 * Builds a throwaway OBS config folder and checks what ObsProfileReader.Read reports from it. The
 * profile folder comes from ProfileDir in global.ini, and resolution and frame rate come from that
 * profile's basic.ini.
 */
using System;
using System.IO;
using Revv;
using Xunit;

public class ObsProfileTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per instance keeps tests off each other's files, and Dispose deletes the folder
    /// recursively.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "revv-obs-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    string Profile(string profileDir, string video)
    {
        Directory.CreateDirectory(Path.Combine(root, "basic", "profiles", "Main"));
        // General also holds a ProfileDir, so a passing test shows that Read takes the one under
        // Basic.
        File.WriteAllText(Path.Combine(root, "global.ini"), "[General]\nProfileDir=Wrong\n[Basic]\nProfileDir=" + profileDir + "\n");
        // The stray OutputCX=1 under Output shows that the width is read from the Video section.
        File.WriteAllText(Path.Combine(root, "basic", "profiles", "Main", "basic.ini"), "[Output]\nOutputCX=1\n[Video]\nOutputCX=1920\nOutputCY=1080\n" + video);
        return ObsProfileReader.Read(root);
    }

    [Fact]
    public void Without_a_profile_it_says_so()
    {
        Assert.StartsWith("OBS profile unavailable", ObsProfileReader.Read(root));
        // A ProfileDir with a parent-folder step gives the unavailable message, checked here as
        // the full text.
        Assert.Equal("OBS profile unavailable. Check settings in OBS.", Profile("../Main", "FPSCommon=60\n"));
    }

    [Fact]
    public void Reads_resolution_and_each_kind_of_frame_rate()
    {
        // FPSType picks the field. Type 0 reads FPSCommon, type 1 reads FPSInt, and type 2 prints
        // FPSNum/FPSDen unreduced. Each case also sets a decoy value in a field that should not be
        // used.
        Assert.Contains("1920 x 1080 at 60 FPS", Profile("Main", "FPSType=0\nFPSCommon=60\nFPSInt=30\n"));
        Assert.Contains("1920 x 1080 at 48 FPS", Profile("Main", "FPSType=1\nFPSCommon=60\nFPSInt=48\n"));
        Assert.Contains("1920 x 1080 at 30000/1001 FPS", Profile("Main", "FPSType=2\nFPSNum=30000\nFPSDen=1001\n"));
    }
}
