/*
 * Checks how the plugin handles its config file. The first test runs the example start as a
 * separate process in a temporary folder whose config holds Mode = Off. It expects a warning, a
 * rewritten file with every setting, and a saved change that a second run picks up. The second
 * test calls the private StoredModeOff by reflection on small config texts.
 */
using System.Reflection;
using Xunit;

namespace ForgeFrameGen.Tests;

public class PluginTests
{
    [Fact]
    public void StartBindsTheSettingsCarriesModeOffAndKeepsAChange()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var config = Path.Combine(folder, "BepInEx", "config", "EvtaNix.ForgeFrameGen.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        // The seeded config has the DLSS section's Mode set to Off, which is no longer a mode.
        File.WriteAllText(config, "[DLSS]\nModel = K\nMode = Off\n");

        // Commands reach the start on standard input: run three frames, change the mode, quit.
        var first = Host.Start(folder, "frames 3\nWorldPass.SetMode Performance\nquit\n");
        Assert.Contains("[Warning: Forge FrameGen] The config's DLSS Mode was Off; the upscaler is now Off instead", first);
        var lines = File.ReadAllLines(config);
        // Eight "## " lines, as many as the settings checked below.
        Assert.Equal(8, lines.Count(l => l.StartsWith("## ")));
        foreach (var setting in new[] { "Upscaler = Off", "Mode = Performance", "Model = K", "Exposure = Auto", "Method = Off",
                     "HudInGeneratedFrames = True", "Reflex = On", "FrameLimit = 0" })
            Assert.Contains(setting, lines);

        // The second run reads the saved file, so no warning appears and the saved mode and model
        // are in use.
        var second = Host.Start(folder, "WorldPass.Readback\nquit\n");
        Assert.DoesNotContain("Mode was Off", second);
        Assert.Contains(" mode=Performance ", second);
        Assert.Contains(" model=K ", second);
    }

    [Fact]
    public void StoredModeOffReadsOnlyTheFirstModeLineOfTheDlssSection()
    {
        var method = typeof(Plugin).GetMethod("StoredModeOff", BindingFlags.NonPublic | BindingFlags.Static)!;
        // Writes the text to a new temporary file, or writes nothing when the text is null, then
        // returns what StoredModeOff says for that path.
        bool Stored(string? text)
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "x.cfg");
            if (text != null) File.WriteAllText(path, text);
            return (bool)method.Invoke(null, [path])!;
        }
        Assert.False(Stored(null));
        // Spaces around '=' are tolerated.
        Assert.True(Stored("# old\n[DLSS]\nModel = K\nMode   =  Off\n"));
        // A Mode line outside the DLSS section is ignored.
        Assert.False(Stored("[Frame Generation]\nMode = Off\n"));
        // Only the first Mode line of the section counts.
        Assert.False(Stored("[DLSS]\nMode = DLAA\nMode = Off\n"));
        // The value must match Off exactly, case included.
        Assert.False(Stored("[DLSS]\nMode = off\n"));
    }
}
