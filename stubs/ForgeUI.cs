// Stand-in for ForgeUI, the maker's interface library: a mod's settings rows placed in the game's
// settings page (Video), read back as text resolved from the mod's texts file
// (<mod>.en.txt beside its dll, one "key = text" line each), clicked as a player clicks them, and the
// page's reset.
using System.Globalization;
using BepInEx.Unity.IL2CPP;

namespace ForgeUI
{
    /// <summary>A text by key, resolved when shown.</summary>
    public sealed class UIText
    {
        private string _key;
        private object[] _args;
        public static UIText Key(string key, params object[] args) => new() { _key = key, _args = args };
        internal string Resolve(ModUI mod) => mod.Text(_key, _args);
        public override string ToString() => _args.Length == 0 ? _key : $"{_key}({string.Join(", ", _args)})";
    }

    public struct SettingsBlock { }

    public abstract class SettingsRow(UIText title, Func<bool> enabled, Func<UIText> hint)
    {
        internal UIText Title => title;
        internal bool Enabled => enabled();
        internal UIText Hint => hint();
        internal abstract string[] Options(ModUI mod);
        internal abstract int Current { get; }
        internal abstract void Pick(int option);
    }

    public sealed class SettingsChoice(UIText title, UIText[] options, Func<int> current, Action<int> pick, Func<bool> enabled, Func<UIText> hint)
        : SettingsRow(title, enabled, hint)
    {
        internal override string[] Options(ModUI mod) => Array.ConvertAll(options, o => o.Resolve(mod));
        internal override int Current => current();
        internal override void Pick(int option) => pick(option);
    }

    public sealed class SettingsToggle(UIText title, Func<bool> value, Action<bool> set, Func<bool> enabled, Func<UIText> hint)
        : SettingsRow(title, enabled, hint)
    {
        internal override string[] Options(ModUI mod) => ["Off", "On"];
        internal override int Current => value() ? 1 : 0;
        internal override void Pick(int option) => set(option == 1);
    }

    public sealed class ModUI(string id)
    {
        private Dictionary<string, string> _texts;
        internal readonly Dictionary<string, (List<SettingsRow> rows, Action reset)> Settings = new();

        /// <summary>Places rows in the game's settings page under name; reset is the page's reset.</summary>
        public void AddSettings(string name, SettingsBlock block, List<SettingsRow> rows, Action reset) => Settings[name] = (rows, reset);

        /// <summary>Each row as the page shows it: number, title, options with the current one marked,
        /// whether it takes a click, and its hint.</summary>
        public string SettingsReadback(string name) => string.Join("\n", Settings[name].rows.Select((row, i) =>
        {
            var options = row.Options(this).Select((o, n) => n == row.Current ? "[" + o + "]" : o);
            return $"{i + 1} {row.Title.Resolve(this)}: {string.Join(" | ", options)} ({(row.Enabled ? "enabled" : "disabled")}) - {row.Hint.Resolve(this)}";
        }));

        public string Text(string key, params object[] args)
        {
            _texts ??= File.ReadLines(Path.ChangeExtension(IL2CPPChainloader.Plugins[id], ".en.txt"))
                .Select(line => line.Split(" = ", 2)).Where(pair => pair.Length == 2).ToDictionary(pair => pair[0].Trim(), pair => pair[1]);
            return _texts.TryGetValue(key, out var text) ? string.Format(CultureInfo.InvariantCulture, text, args) : "<missing " + key + ">";
        }
    }

    public static class UIKit
    {
        private static readonly Dictionary<string, ModUI> Mods = new();
        public static ModUI Mod(string id) => Mods.TryGetValue(id, out var mod) ? mod : Mods[id] = new ModUI(id);

        /// <summary>A player's click on option (from 1) of row (from 1) in the settings page; a
        /// disabled row takes none.</summary>
        public static string Click(int row, int option)
        {
            foreach (var mod in Mods.Values)
                foreach (var (name, (rows, _)) in mod.Settings)
                {
                    if (row < 1 || row > rows.Count) return "no row " + row;
                    var target = rows[row - 1];
                    if (!target.Enabled) return "row " + row + " is disabled";
                    if (option < 1 || option > target.Options(mod).Length) return "no option " + option;
                    target.Pick(option - 1);
                    return mod.SettingsReadback(name).Split('\n')[row - 1];
                }
            return "no settings";
        }

        /// <summary>The settings page's reset button.</summary>
        public static void Reset()
        {
            foreach (var mod in Mods.Values)
                foreach (var (_, reset) in mod.Settings.Values) reset();
        }
    }
}
