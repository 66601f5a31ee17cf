// The start: plays BepInEx's part (loading the mod from beside this program, its config under
// ./BepInEx) and the game's (a level at the screen size, then its frames), then reads commands from
// standard input, one a line.
using System.Globalization;
using System.Reflection;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

var size = (args.Length > 0 ? args[0] : "1920x1080").Split('x');
var mod = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ForgeFrameGen.dll"));
IL2CPPChainloader.LoadPlugin(mod, Environment.CurrentDirectory);
Game.StartLevel(int.Parse(size[0]), int.Parse(size[1]));

for (string? line; (line = Console.ReadLine()) != null;)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    float At(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
    switch (words[0])
    {
        case "frames":
            for (int i = int.Parse(words[1]); i > 0; i--) Game.Frame();
            Console.WriteLine("frame=" + Time.frameCount);
            break;
        case "enemy":
            Console.WriteLine("placed " + Game.AddEnemy(new Vector3(At(1), At(2), At(3))).name);
            break;
        case "click":
            Console.WriteLine(ForgeUI.UIKit.Click(int.Parse(words[1]), int.Parse(words[2])));
            break;
        case "reset":
            ForgeUI.UIKit.Reset();
            Console.WriteLine("reset");
            break;
        case "quit":
            Game.Quit();
            return;
        default:
            Console.WriteLine(Call(words));
            break;
    }
}

// "Type.Method args": the mod's internal diagnostic of that name, called as a developer console does.
string Call(string[] words)
{
    var name = words[0].Split('.');
    var method = name.Length == 2
        ? mod.GetType("ForgeFrameGen." + name[0])?.GetMethod(name[1], BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
        : null;
    if (method == null) return "unknown command: " + words[0];
    var parameters = method.GetParameters();
    // The last argument takes the rest of the line, so a name may hold spaces.
    var values = parameters.Select((p, i) => Convert.ChangeType(i == parameters.Length - 1 ? string.Join(' ', words.Skip(i + 1)) : words[i + 1],
        p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
    try { return method.Invoke(null, values)?.ToString() ?? "null"; }
    catch (TargetInvocationException e) { return "refused: " + e.InnerException!.Message; }
}
