/*
 * The example's start: it loads the plug-in into a small world, as the mod loader and the game
 * would, then reads the player's actions from standard input, one a line, and prints what came
 * back: the player's messages, the log lines, and the text the picker drew, buttons numbered.
 */
using System;
using System.Globalization;
using System.Linq;
using SupplyFromStorage.Example;
using UnityEngine;

// Printed once at start and again after every line that Play rejects; the kinds listed are the
// ones World.Build accepts.
const string Usage = "usage: chest NAME METRES [private] [PREFAB COUNT]... | give PREFAB COUNT | build NAME KIND METRES | fuel NAME [TIMES] | " +
    "input NAME [TIMES] | aim NAME | key KEYCODE | click N | wait SECONDS | show  (kinds: campfire oven smelter blastfurnace kiln refinery windmill spinningwheel ram)";

using var world = new World();
Console.WriteLine(Usage);
string? line;
while ((line = Console.ReadLine()) != null)
{
    // Runs of spaces split as one, so a blank line gives no words and is skipped with "#" comment
    // lines, without being echoed.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith('#')) continue;
    Console.WriteLine("> " + line.Trim());
    // A rejected line changes nothing in the world and prints the usage instead of a frame's
    // drawing.
    if (!Play(words))
    {
        Console.WriteLine(Usage);
        continue;
    }
    // "show" prints its own descriptions, so the picker lines from the last frame are not repeated
    // after it.
    if (words[0] == "show") continue;
    foreach (string drawn in GUILayout.drawn) Console.WriteLine("  | " + drawn);
}

bool Play(string[] words)
{
    string name = words.Length > 1 ? words[1] : "";
    int times = 0;
    // True when there is no count word (times stays 0) or it is an integer: "fuel fire 3" gives 3
    // repeats, "fuel fire x" falls to default; "-2" passes but gives no repeats.
    bool repeated = words.Length < 3 || int.TryParse(words[2], out times);
    switch (words[0])
    {
        case "chest" when words.Length >= 3 && Number(words[2], out float metres):
            // "chest box 5 private Wood 10" starts the pairs at the fifth word (index 4), "chest
            // box 5 Wood 10" at index 3.
            int first = words.Length > 3 && words[3] == "private" ? 4 : 3;
            // An odd number of words left means a prefab without its count.
            if ((words.Length - first) % 2 == 1) return false;
            var items = Enumerable.Range(0, (words.Length - first) / 2)
                .Select(index => (words[first + 2 * index], int.TryParse(words[first + 1 + 2 * index], out int count) ? count : -1)).ToArray();
            if (items.Any(item => item.Item2 <= 0)) return false;
            // A private chest that another player built.
            world.Chest(name, metres, items).m_private = first == 4;
            world.Frame();
            return true;
        case "give" when words.Length == 3 && int.TryParse(words[2], out int given) && given > 0:
            world.Give(name, given);
            world.Frame();
            return true;
        case "build" when words.Length == 4 && Number(words[3], out float distance):
            if (!world.Build(name, words[2], distance)) return false;
            world.Frame();
            return true;
        case "fuel" when world.Stations.ContainsKey(name) && repeated:
            world.Fuel(name, times);
            return true;
        // Only smelter-kind stations have an input slot; a campfire or oven name falls to default.
        case "input" when world.Stations.TryGetValue(name, out var station) && station.Station is Smelter && repeated:
            world.Input(name, times);
            return true;
        case "aim" when world.Stations.TryGetValue(name, out var aimed) && aimed.Station is Smelter:
            world.Aim(name);
            return true;
        // Case-insensitive, so "key escape" gives KeyCode.Escape.
        case "key" when words.Length == 2 && Enum.TryParse(name, true, out KeyCode key):
            world.Key(key);
            return true;
        case "click" when words.Length == 2 && int.TryParse(name, out int number):
            world.Click(number);
            return true;
        case "wait" when words.Length == 2 && Number(name, out float seconds):
            world.Wait(seconds);
            world.Frame();
            return true;
        case "show":
            foreach (string description in world.Describe()) Console.WriteLine("  " + description);
            return true;
        default:
            return false;
    }
}

// Invariant culture, so "2.5" is read the same whatever the machine's locale.
static bool Number(string text, out float value) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
