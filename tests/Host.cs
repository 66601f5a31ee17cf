using System.Diagnostics;
using System.Runtime.InteropServices;
using BepInEx.Unity.IL2CPP;
using ForgeFrameGen;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ForgeFrameGen.Tests;

/// <summary>The mod loaded once through BepInEx's loading call, as the start does, with its log kept.</summary>
internal static class Host
{
    private static readonly StringWriter Output = new();

    static Host()
    {
        Console.SetOut(Output);
        IL2CPPChainloader.LoadPlugin(typeof(Plugin).Assembly, Directory.CreateTempSubdirectory().FullName);
    }

    /// <summary>A new level with the settings at their defaults, on the card described (none: not NVIDIA).</summary>
    public static void Level(string card = "", int width = 2560, int height = 1440)
    {
        setenv("FORGE_FRAMEGEN_CARD", card, 1);
        ForgeUI.UIKit.Reset();
        Game.StartLevel(width, height);
    }

    public static void Frames(int count)
    {
        for (; count > 0; count--) Game.Frame();
    }

    /// <summary>The log from here on.</summary>
    public static Func<string> LogFromNow()
    {
        int from = Output.ToString().Length;
        return () => Output.ToString()[from..];
    }

    public static int Count(string text, string part) => text.Split(part).Length - 1;

    public static Texture2D Texture(string name) =>
        Resources.FindObjectsOfTypeAll(typeof(Texture2D)).Cast<Texture2D>().Single(t => t.name == name);

    /// <summary>Runs the start in folder with commands on its standard input; gives what it printed.</summary>
    public static string Start(string folder, string commands)
    {
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Example.dll")])
        {
            WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true,
        };
        using var process = Process.Start(start)!;
        process.StandardInput.Write(commands);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>The native library reads the card from the C environment, which Environment.SetEnvironmentVariable does not change.</summary>
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}
